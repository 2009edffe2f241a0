/*
 * Encrypts a script file into a sibling .aes file laid out as a 32-byte HMAC, a 16-byte salt, a
 * 16-byte IV, then the AES ciphertext; the run command reads it back in exactly that order.
 */
using System.IO;
using System.Management.Automation;

namespace SecureScripting
{
    [Cmdlet(VerbsCommon.New, "AesFile")]
    public class NewAesFileCommand : PSCmdlet
    {
        [Parameter(Mandatory = true, Position = 0)]
        public string InputFile { get; set; }

        [Parameter(Mandatory = true)]
        public string Passphrase { get; set; }

        protected override void ProcessRecord()
        {
            // Resolves the path against PowerShell's current location rather than the process
            // working directory, without requiring the file to exist.
            InputFile = GetUnresolvedProviderPathFromPSPath(InputFile);
            if (!File.Exists(InputFile))
            {
                ThrowTerminatingError(new ErrorRecord(
                    new FileNotFoundException("Input file not found.", InputFile),
                    "InputFileNotFound",
                    ErrorCategory.ObjectNotFound,
                    InputFile));
            }

            var crypto = new AesCrypto();
            var script = File.ReadAllText(InputFile);
            var hmac = crypto.GenerateHmac(script, Passphrase);
            
            byte[] salt, iv;
            var encryptedScript = crypto.EncryptScript(script, Passphrase, out salt, out iv);
            
            // For example, scripts\deploy.ps1 becomes scripts\deploy.aes; FileMode.Create below
            // overwrites an existing file of that name.
            var outputFile = Path.ChangeExtension(InputFile, ".aes");
            
            // Write files with HMAC, salt, IV and encrypted content
            using (var fs = new FileStream(outputFile, FileMode.Create))
            {
                fs.Write(hmac, 0, hmac.Length);
                fs.Write(salt, 0, salt.Length);
                fs.Write(iv, 0, iv.Length);
                fs.Write(encryptedScript, 0, encryptedScript.Length);
            }

            WriteVerbose($"Encrypted script saved to {outputFile}");
        }
    }
}
