namespace MireVia.SharedRhino.Interfaces
{
    /// <summary>
    /// Generic solver contract for components that expose a one-shot solve operation.
    /// </summary>
    public interface ISolver
    {
        /// <summary>
        /// Solves component inputs and returns a status message when solving fails.
        /// </summary>
        /// <param name="errorMessage">
        /// Receives an empty string on success, or a human-readable reason when solving does not produce outputs.
        /// </param>
        /// <returns><see langword="true"/> when the solve completes successfully; otherwise, <see langword="false"/>.</returns>
        bool TrySolve(out string errorMessage);
    }
}
