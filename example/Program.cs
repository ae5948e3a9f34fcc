// What a vendor's desktop program does with the framework, from start-up to exit. It needs Windows
// with the .NET Desktop Runtime, since the licence dialog is a WPF window.
using System;
using Framework;
using KeyLibrary;

namespace Example
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            var app = new AppManager(Products.SPV, "1.0.0", "Example", "https://vendor.example/support");

            if (!app.CheckLicense(null))
            {
                Console.WriteLine("There is no active licence, so the program would stop here.");
            }
            else
            {
                app.Logger.Information("the example ran with a licence");
                app.IncrementCounter("exampleRuns");
            }

            AppManager.LicenseInfo info = app.GetLicenseInfo();
            if (info != null)
            {
                Console.WriteLine($"key '{info.LicenseKey}', activation '{info.ActivationId}', name '{info.Name}', email '{info.Email}', expires '{info.ExpirationDate}', trial {info.IsTrial}");
            }

            app.Close().GetAwaiter().GetResult();
        }
    }
}
