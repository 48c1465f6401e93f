using System;
using System.ComponentModel;
using System.Windows.Forms;
using Licensing;

namespace Example
{
    /// <summary>
    /// The protected program's main window: it asks LicenseManager for its license when created.
    /// </summary>
    [LicenseProvider(typeof(ProtectedLicenseProvider))]
    internal class MainForm : Form
    {
        public MainForm()
        {
            LicenseManager.Validate(typeof(MainForm), this);
        }
    }

    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            try
            {
                Application.Run(new MainForm());
            }
            catch (LicenseException exception)
            {
                ProtectedLicenseProvider.ShowMessage(exception.Message);
            }
        }
    }
}
