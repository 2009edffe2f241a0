/*
 * Tests the module's cmdlets by loading its assembly into a fresh PowerShell instance for each
 * call, with the current location set to a temporary directory. The Encrypt helper writes a script
 * there and encrypts it with New-AesFile. Tests then either run New-RunAesFile and check its
 * output, or reduce a thrown error to its bare error id and compare that.
 */
using System;
using System.IO;
using System.Linq;
using System.Management.Automation;
using Xunit;

namespace SecureScripting.Tests
{
    // One class, so that xunit runs these tests one after another: New-RunAesFile changes the process's current directory.
    public class CmdletTests
    {
        /// <summary>
        /// xunit builds a new instance for each test, so each test gets its own directory.
        /// </summary>
        private readonly string dir = Directory.CreateTempSubdirectory("SecureScripting").FullName;

        private object[] Run(string command, params (string Name, object Value)[] parameters)
        {
            using (var ps = PowerShell.Create())
            {
                // Both statements run in one Invoke, so relative paths such as "sum.ps1" resolve
                // against dir for the cmdlet added next.
                ps.AddCommand("Import-Module").AddParameter("Assembly", typeof(NewAesKeyCommand).Assembly)
                    .AddStatement().AddCommand("Set-Location").AddParameter("Path", dir).Invoke();
                ps.Commands.Clear();
                ps.AddCommand(command);
                foreach (var (name, value) in parameters)
                {
                    ps.AddParameter(name, value);
                }
                // BaseObject unwraps each PSObject, so tests compare raw values such as byte[] or
                // int.
                return ps.Invoke().Select(o => o.BaseObject).ToArray();
            }
        }

        private static string ErrorId(Action action)
        {
            var ex = Assert.IsAssignableFrom<IContainsErrorRecord>(Record.Exception(action));
            // The id has the form "id,command", so the part before the first comma gives, for
            // example, "InputFileNotFound".
            return ex.ErrorRecord.FullyQualifiedErrorId.Split(',')[0];
        }

        private string Encrypt(string script)
        {
            var input = Path.Combine(dir, "script.ps1");
            File.WriteAllText(input, script);
            Run("New-AesFile", ("InputFile", input), ("Passphrase", "secret"));
            // New-AesFile is expected to write beside its input, so script.ps1 becomes script.aes.
            return Path.ChangeExtension(input, ".aes");
        }

        [Fact]
        public void NewAesKeyDerivesKeyFromPassphraseAndSalt()
        {
            var output = Run("New-AesKey", ("Passphrase", "secret"), ("OutputSalt", true));

            var key = Assert.IsType<byte[]>(output[0]);
            var salt = Assert.IsType<byte[]>(output[1]);
            Assert.Equal(32, key.Length);
            Assert.Equal(16, salt.Length);
            // Deriving the key again from the same passphrase and salt must give the same 32
            // bytes.
            Assert.Equal(new AesCrypto().DeriveKey("secret", salt), key);
        }

        [Fact]
        public void RunAesFileRunsEncryptedScriptWithParameters()
        {
            File.WriteAllText(Path.Combine(dir, "sum.ps1"), "param($A, $B) $A + $B");
            Run("New-AesFile", ("InputFile", "sum.ps1"), ("Passphrase", "secret"));

            var output = Run("New-RunAesFile", ("InputFile", "sum.aes"), ("Passphrase", "secret"),
                ("ScriptParameters", new System.Collections.Hashtable { ["A"] = 2, ["B"] = 3 }));

            // The hashtable binds A=2 and B=3 by name, so the script outputs the single value 5.
            Assert.Equal(new object[] { 5 }, output);
        }

        [Fact]
        public void RunAesFileRefusesMissingTamperedOrWronglyKeyedFiles()
        {
            Assert.Equal("InputFileNotFound",
                ErrorId(() => Run("New-RunAesFile", ("InputFile", Path.Combine(dir, "none.aes")), ("Passphrase", "secret"))));

            var marker = Path.Combine(dir, "ran");
            var aes = Encrypt($"New-Item '{marker}'");
            var bytes = File.ReadAllBytes(aes);
            // Flipping one bit must fail verification before the script runs; the marker file
            // proves New-Item never ran.
            bytes[0] ^= 1;
            File.WriteAllBytes(aes, bytes);
            Assert.Equal("HmacVerificationFailed",
                ErrorId(() => Run("New-RunAesFile", ("InputFile", aes), ("Passphrase", "secret"))));
            Assert.False(File.Exists(marker));

            // A wrong passphrase is reported with the same id as tampering.
            aes = Encrypt("'hello'");
            Assert.Equal("HmacVerificationFailed",
                ErrorId(() => Run("New-RunAesFile", ("InputFile", aes), ("Passphrase", "wrong"))));
        }
    }
}
