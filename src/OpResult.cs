/*
 * Carries an operation's outcome: success flag, message, version and notes appended to it.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace FloraSetup
{
    internal sealed class OpResult
    {
        public bool Ok;
        public string Message;
        public string Version;
        public List<string> Notes = new List<string>();
    }
}
