using System;
using System.IO;
using Xunit;

// The tests share the settings, history and queue files and the LocalizationService instance.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ControleTechniqueSMS.Tests
{
    /// <summary>
    /// Points ApplicationData (XDG_CONFIG_HOME under Mono) at a temporary folder of this test run
    /// and empties the program's folder there before each test.
    /// </summary>
    public static class Environnement
    {
        private static readonly string DossierTemporaire = Path.Combine(Path.GetTempPath(), "ControleTechniqueSMS.Tests." + Guid.NewGuid().ToString("N"));

        public static void Preparer()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", DossierTemporaire);
            string dossierApp = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ControleTechniqueSMS");
            if (Directory.Exists(dossierApp))
            {
                Directory.Delete(dossierApp, true);
            }
        }
    }
}
