namespace ItemEditor
{
    /// <summary>
    /// The splash of the start. Program starts without one, so Dismiss, called on every path that
    /// leaves the start early, has nothing to close.
    /// </summary>
    public static class StartupSplash
    {
        public static void Dismiss()
        {
        }
    }
}
