namespace ItemEditor
{
    /// <summary>The main window that hosts the navigation and the screens it opens.</summary>
    public interface IMainNavigationHost
    {
        /// <summary>Stops cloaking windows whose handles are created after WinForms replaced the main window.</summary>
        void ResetCloakOnHandleCreatedAfterWinFormsReplace();
    }
}
