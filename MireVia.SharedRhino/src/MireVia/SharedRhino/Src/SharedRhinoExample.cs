/*
 * Implements the solver contract as a stub whose TrySolve always fails with a fixed message.
 */
using MireVia.SharedRhino.Interfaces;

namespace MireVia.SharedRhino.Src
{
    public class SharedRhinoExample : ISolver
    {
        public bool TrySolve(out string errorMessage)
        {
            errorMessage = "SharedRhinoExample solver is not implemented.";
            return false;
        }
    }
}
