using System;

namespace FloraSetup
{
    enum RunMode { Interactive, Install, Uninstall }
    enum InstallKind { NotInstalled, Installed, Damaged }

    /// <summary>User interface operations available to the installer backend.</summary>
    /// <remarks>
    /// The setup library does not depend on a concrete window or console. A UI implements this
    /// interface and decides how to present progress and confirmations.
    /// </remarks>
    interface IUi
    {
        void Progress(string step, double fraction);
        /// <summary>
        /// Returns true only if the user agrees to go ahead.
        /// </summary>
        bool Confirm(string title, string message);
        /// <summary>
        /// Lets the UI know the operation can no longer be cancelled from here on.
        /// </summary>
        void PointOfNoReturn();
    }

    /// <summary>An error whose message is shown to the user as it is.</summary>
    sealed class SetupException : Exception
    {
        public SetupException(string message) : base(message) { }

        public SetupException(string message, Exception inner) : base(message, inner) { }
    }
}
