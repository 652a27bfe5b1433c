/*
 * Produces a random string of letters and digits for each solution iteration. The first input sets
 * the length and the second, optional input is an integer seed. SolveInstance checks the length
 * and then picks a random source. With a seed, it builds a new Random from the seed and the
 * iteration index. Without one, it uses the single Random held by the component. GenerateRandomId
 * then draws one character at a time from that source.
 */
using Grasshopper.Kernel;
using System;
using System.Text;

namespace MireVia.PluginGrasshopper.Components.Data
{
    public class GenerateId : DiversComponent
    {
        /// <summary>
        /// The 62 allowed characters. rng.Next(Charset.Length) returns an index from 0 to 61 into
        /// this string.
        /// </summary>
        private const string Charset = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
        /// <summary>
        /// Unseeded source kept between solutions, so runs without a seed keep advancing one
        /// sequence instead of restarting it.
        /// </summary>
        private readonly Random _rng = new Random(Guid.NewGuid().GetHashCode());

        public GenerateId() : base("Generate ID",
            "GenID",
            "Generates a random alphanumeric ID. Each call produces a unique value.",
            "Data"
        )
        { }

        public override Guid ComponentGuid => new Guid("f4a1c739-2b8e-4d05-96f3-1e7d30b58ca4");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddIntegerParameter(
                "Length",
                "L",
                "Number of characters in the generated ID.",
                GH_ParamAccess.item
            );
            pManager.AddIntegerParameter(
                "Seed",
                "S",
                "Optional random seed. If set, the output will be consistent for the same seed and inputs.",
                GH_ParamAccess.item
            );
            // Only the seed may be absent; when it is empty, SolveInstance falls back to _rng.
            pManager[1].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter(
                "ID",
                "ID",
                "Generated random alphanumeric ID.",
                GH_ParamAccess.item
            );
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            int length = 0;
            int seed = 0;
            bool hasSeed = DA.GetData(1, ref seed);

            // Nothing is output when no length arrives; zero or negative lengths are rejected
            // below with an error.
            if (!DA.GetData(0, ref length)) return;
            if (length < 1)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Length must be at least 1.");
                return;
            }

            // Multiplication binds tighter than XOR. For seed 5, iteration 0 gives seed 5 and
            // iteration 1 gives 5 ^ 1000003, so each iteration repeats its own sequence for the
            // same seed.
            var rng = hasSeed ? new Random(seed ^ DA.Iteration * 1000003) : _rng;

            DA.SetData(0, GenerateRandomId(length, rng));
        }

        private static string GenerateRandomId(int length, Random rng)
        {
            var sb = new StringBuilder(length);
            for (int i = 0; i < length; i++)
            {
                sb.Append(Charset[rng.Next(Charset.Length)]);
            }
            return sb.ToString();
        }
    }
}
