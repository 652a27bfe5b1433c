// Stand-in for Grasshopper's GH_IO serialization: reader and writer interfaces and one
// in-memory chunk that implements both, so a goo can be written and read back.
namespace GH_IO.Serialization
{
    public interface GH_IReader
    {
        int GetInt32(string name);
        double GetDouble(string name);
    }

    public interface GH_IWriter
    {
        void SetInt32(string name, int value);
        void SetDouble(string name, double value);
    }

    public class GH_LooseChunk : GH_IReader, GH_IWriter
    {
        private readonly Dictionary<string, object> _items = new();

        public GH_LooseChunk(string name) { Name = name; }

        public string Name { get; }
        public int ItemCount => _items.Count;

        public int GetInt32(string name) => (int)_items[name];
        public double GetDouble(string name) => (double)_items[name];
        public void SetInt32(string name, int value) => _items[name] = value;
        public void SetDouble(string name, double value) => _items[name] = value;
    }
}
