// Stand-in for the host's MilleMessage.MilleWizard, a progress window shown while a certificate is
// read from the card; nothing is shown.
using System;

namespace MilleMessage
{
    public enum MilleWizardType
    {
        PROGRESSBAR
    }

    public class MilleWizard : IDisposable
    {
        public MilleWizard(MilleWizardType type, string[] titles)
        {
        }

        public void ShowUntilDisposed(string step)
        {
        }

        public void Dispose()
        {
        }
    }
}
