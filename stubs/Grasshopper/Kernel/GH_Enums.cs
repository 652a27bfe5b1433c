// Stand-in for the Grasshopper SDK's kernel enumerations, under their own names.
namespace Grasshopper.Kernel
{
    public enum GH_ParamAccess { item, list, tree }

    public enum GH_RuntimeMessageLevel { Blank, Remark, Warning, Error }

    [Flags]
    public enum GH_Exposure { hidden = -1, primary = 2, secondary = 4, tertiary = 8, quarternary = 16, quinary = 32, senary = 64, septenary = 128, obscure = 256 }

    public enum GH_GetterResult { success, accept, cancel }

    public enum GH_LoadingInstruction { Proceed, Abort }

    public enum GH_ParameterSide { Input, Output }
}
