namespace RecoveryWorkflow
{
    /// <summary>
    /// Keyed text lookup. No text table is shipped, so each key stands for its own text.
    /// </summary>
    internal static class L10n
    {
        internal static string T(string key) => key;

        /// <summary>
        /// A backend progress stage is shown as the backend names it.
        /// </summary>
        internal static string ApplyBackendStage(string stage) => stage;
    }
}
