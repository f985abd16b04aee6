namespace App
{
    /// <summary>
    /// DebuggerAttached is 0, so an unset value reads as that violation.
    /// </summary>
    internal enum IntegrityViolation
    {
        /// <summary>An external debugger is attached.</summary>
        DebuggerAttached = 0,

        /// <summary>The executable has been changed.</summary>
        ExecutableTampered = 1
    }
}
