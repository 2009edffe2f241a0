/*
 * Derives a 32-byte key from the passphrase with a new random 16-byte salt each call and writes it
 * to the pipeline, followed by the salt only when OutputSalt is set.
 */
using System.Management.Automation;
using System.Security.Cryptography;

namespace SecureScripting
{
    [Cmdlet(VerbsCommon.New, "AesKey")]
    [OutputType(typeof(byte[]))]
    public class NewAesKeyCommand : Cmdlet
    {
        [Parameter(Mandatory = true)]
        public string Passphrase { get; set; }

        [Parameter(Mandatory = false)]
        public SwitchParameter OutputSalt { get; set; }

        protected override void ProcessRecord()
        {
            var crypto = new AesCrypto();
            var salt = new byte[16];
            
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(salt);
            }

            var key = crypto.DeriveKey(Passphrase, salt);
            // The key is written before the salt, so a caller collecting both gets the key first.
            WriteObject(key);
            
            if (OutputSalt)
            {
                WriteObject(salt);
            }
        }
    }
}
