/*
 * Drives the uninstaller's /KeepPreferences switch inside a Sandbox and checks what it backs up.
 * Prepare seeds one product state in the sandboxed registry and folders. One test answers the
 * dialog with Yes and expects settings moved to save keys and backup folders. The other answers
 * No, or suppresses the dialog through an admin value, and expects everything left where it was.
 */
using System.IO;
using Xunit;

namespace UninstallHPSA.Tests
{
    public class KeepPreferencesTests
    {
        /// <summary>
        /// Per-user settings key under the Users hive; the same path is checked both in place and
        /// with a "_Save" suffix.
        /// </summary>
        private const string UserHPSF = @"Users\S-1-5-21-1000\Software\MellaDor\HPSF";

        /// <summary>
        /// Seeds a version, a product image file and its registry pointer, an opt-in flag, a
        /// per-user language value, a shared template file and a per-user settings file, then
        /// returns the image path so a test can check that the file gets deleted.
        /// </summary>
        private static string Prepare(Sandbox sandbox)
        {
            string image = Sandbox.WriteFile(sandbox.Root + "/product.png");
            sandbox.SetValue(Sandbox.HKLM + "HPActiveSupport", "Version", "8.1.0.1");
            sandbox.SetValue(Sandbox.HKLM + @"HPActiveSupport\Devices", "ProductImageFile", image);
            sandbox.SetValue(Sandbox.HKLM + @"HPActiveSupport\HPSF", "CIPOptin", "1");
            sandbox.SetValue(UserHPSF, "Language", "en");
            Sandbox.WriteFile(Sandbox.ProgramData + "/HP Support Framework/template.xml");
            Sandbox.WriteFile(sandbox.SystemDrive + "/users/alice/AppData/Local/MellaDor/HP Support Framework/settings.xml");
            return image;
        }

        [Fact]
        public void YesBacksUpPreferencesForTheMainUninstall()
        {
            using (Sandbox sandbox = new Sandbox())
            {
                string image = Prepare(sandbox);

                // Return presses the default Yes button, and the run must exit with 0.
                Assert.Equal(0, sandbox.RunAnsweringDialog("/KeepPreferences", "Keep preferences", "Return"));

                // The report key records opt-in as the string "true" and KeepPreferences as "1";
                // the main uninstall tests seed these same values as the state a /ProductCode run
                // posts.
                Assert.Equal("true", sandbox.GetValue(Sandbox.HKLM + "HPSAUninstallReport", "IsUserOptedIn"));
                Assert.Equal("8.1.0.1", sandbox.GetValue(Sandbox.HKLM + "HPSAUninstallReport", "HPSAVersion"));
                Assert.Equal("1", sandbox.GetValue(Sandbox.HKLM + "HPSAUninstallReport", "KeepPreferences"));
                Assert.False(File.Exists(image));
                Assert.Null(sandbox.GetValue(Sandbox.HKLM + @"HPActiveSupport\Devices", "ProductImageFile"));
                // Machine keys are copied to a key with "Save" appended, while the image pointer
                // is dropped; the user key gets "_Save" appended, so the original no longer
                // exists.
                Assert.Equal("8.1.0.1", sandbox.GetValue(Sandbox.HKLM + "HPActiveSupportSave", "Version"));
                Assert.Equal("1", sandbox.GetValue(Sandbox.HKLM + @"HPActiveSupportSave\HPSF", "CIPOptin"));
                Assert.False(sandbox.KeyExists(UserHPSF));
                Assert.Equal("en", sandbox.GetValue(UserHPSF + "_Save", "Language"));
                // The shared folder and the per-user folder are both renamed with " Backup"
                // appended, keeping their files, and the originals are gone.
                Assert.True(File.Exists(Sandbox.ProgramData + "/HP Support Framework Backup/template.xml"));
                Assert.False(Directory.Exists(Sandbox.ProgramData + "/HP Support Framework"));
                Assert.True(File.Exists(sandbox.SystemDrive + "/users/alice/AppData/Local/MellaDor/HP Support Framework Backup/settings.xml"));
                Assert.False(Directory.Exists(sandbox.SystemDrive + "/users/alice/AppData/Local/MellaDor/HP Support Framework"));
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void NoOrSilentModeBacksUpNothing(bool silent)
        {
            using (Sandbox sandbox = new Sandbox())
            {
                Prepare(sandbox);
                // When silent is false the run is a plain No answer; when true, the admin value
                // makes the run take the path with no dialog.
                if (silent)
                {
                    sandbox.SetValue(Sandbox.HKLM + @"HPActiveSupport\HPSF", "LHAdmin", "1");
                }

                // Tab moves to No; with LHAdmin no dialog shows at all
                Assert.Equal(0, sandbox.RunAnsweringDialog("/KeepPreferences", "Keep preferences", "Tab Return"));

                // The version is reported even when nothing is kept, but KeepPreferences stays
                // unset.
                Assert.Equal("8.1.0.1", sandbox.GetValue(Sandbox.HKLM + "HPSAUninstallReport", "HPSAVersion"));
                Assert.Null(sandbox.GetValue(Sandbox.HKLM + "HPSAUninstallReport", "KeepPreferences"));
                Assert.False(sandbox.KeyExists(Sandbox.HKLM + "HPActiveSupportSave"));
                Assert.Equal("en", sandbox.GetValue(UserHPSF, "Language"));
                Assert.True(Directory.Exists(Sandbox.ProgramData + "/HP Support Framework"));
                // The refusal is logged only when a dialog was answered, so in silent mode the
                // line must be absent.
                Assert.Equal(!silent, sandbox.Log.Contains("User chooses not to keep hpsa preferences"));
            }
        }
    }
}
