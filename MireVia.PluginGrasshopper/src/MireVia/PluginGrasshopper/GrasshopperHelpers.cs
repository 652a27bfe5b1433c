namespace MireVia.PluginGrasshopper
{
    internal class GrasshopperHelpers
    {
        /// <summary>
        /// Unwraps a variant to its plain value. Any type not listed falls back to the variant's
        /// string form instead of failing.
        /// </summary>
        internal static object VariantToNative(Grasshopper.Kernel.Expressions.GH_Variant v)
        {
            return v.ToGoo() switch
            {
                Grasshopper.Kernel.Types.GH_Integer a => a.Value,
                Grasshopper.Kernel.Types.GH_Number b => b.Value,
                Grasshopper.Kernel.Types.GH_Boolean c => c.Value,
                Grasshopper.Kernel.Types.GH_String d => d.Value,
                Grasshopper.Kernel.Types.GH_Point e => e.Value,
                Grasshopper.Kernel.Types.GH_Vector g => g.Value,
                Grasshopper.Kernel.Types.GH_Plane h => h.Value,
                _ => v.ToString(),
            };
        }
    }
}
