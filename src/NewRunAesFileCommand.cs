/*
 * Reads an .aes file produced by the encrypt command, decrypts it with the passphrase, checks the
 * embedded HMAC against the recovered text, and only then runs the script. Without a credential
 * the script runs in a new PowerShell instance inside this process, and its objects and errors
 * flow straight to the pipeline. With one, the script and its parameters are base64-packed into a
 * command for a separate powershell.exe started as that user, whose text output comes back as a
 * single string.
 */
using System;
using System.IO;
using System.Management.Automation;
using System.Security;
using System.Security.Cryptography;

namespace SecureScripting
{
    [Cmdlet(VerbsCommon.New, "RunAesFile")]
    public class NewRunAesFileCommand : PSCmdlet
    {
        [Parameter(Mandatory = true, Position = 0)]
        public string InputFile { get; set; }

        [Parameter(Mandatory = true)]
        public string Passphrase { get; set; }

        [Parameter(Mandatory = false)]
        public PSCredential Credential { get; set; }

        [Parameter(Mandatory = false)]
        public System.Collections.Hashtable ScriptParameters { get; set; }

        protected override void ProcessRecord()
        {
            // Resolves the path relative to PowerShell's current location, as the encrypt command
            // does, so both accept the same relative paths.
            InputFile = GetUnresolvedProviderPathFromPSPath(InputFile);
            if (!File.Exists(InputFile))
            {
                ThrowTerminatingError(new ErrorRecord(
                    new FileNotFoundException("Input file not found.", InputFile),
                    "InputFileNotFound",
                    ErrorCategory.ObjectNotFound,
                    InputFile));
            }

            byte[] hmac, salt, iv, encryptedScript;
            using (var fs = new FileStream(InputFile, FileMode.Open))
            {
                hmac = new byte[32];
                salt = new byte[16];
                iv = new byte[16];
                fs.Read(hmac, 0, hmac.Length);
                fs.Read(salt, 0, salt.Length);
                fs.Read(iv, 0, iv.Length);
                // Everything after the 64-byte header is ciphertext; a 112-byte file leaves 48
                // bytes, three AES blocks.
                encryptedScript = new byte[fs.Length - fs.Position];
                fs.Read(encryptedScript, 0, encryptedScript.Length);
            }

            // Get the path of the current assembly and set the current directory to it.
            var currDir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            // This changes the working directory of the whole process, so relative paths in the
            // script's .NET calls resolve against the assembly folder from here on.
            Directory.SetCurrentDirectory(currDir);

            var crypto = new AesCrypto();
                
            string script = null;
            try
            {
                script = crypto.DecryptScript(encryptedScript, Passphrase, salt, iv);
            }
            catch (CryptographicException)
            {
                // Reported as a failed HMAC check below, so that a bad padding can't be told apart from a bad HMAC.
            }
            
            // The tag was computed over the plaintext, so it can only be checked after decryption;
            // a null script means decryption already failed.
            if (script == null || !crypto.VerifyHmac(script, hmac, Passphrase))
            {
                ThrowTerminatingError(new ErrorRecord(
                    new SecurityException("HMAC verification failed. Script may have been tampered with."),
                    "HmacVerificationFailed",
                    ErrorCategory.SecurityError,
                    null));
            }

            try 
            {
                // Execute the script with proper parameter handling and security context
                if (Credential != null)
                {
                    // Handle script execution with credentials
                    ExecuteWithCredentials(script, ScriptParameters, Credential);
                }
                else 
                {
                    // Run the script in a new PowerShell instance within this process
                    ExecuteInCurrentContext(script, ScriptParameters);
                }
            }
            catch (Exception ex) 
            {
                ThrowTerminatingError(new ErrorRecord(ex, "ScriptExecutionFailed", ErrorCategory.InvalidOperation, null));
            }
            finally 
            {
                // Clear sensitive data
                script = null;
                GC.Collect();
            }
        }

        private void ExecuteInCurrentContext(string script, System.Collections.Hashtable scriptParameters)
        {
            using (var ps = PowerShell.Create())
            {
                // Parameters are added after the script so they bind by name to the script's own
                // param block.
                ps.AddScript(script);
                if (scriptParameters != null)
                {
                    foreach (System.Collections.DictionaryEntry param in scriptParameters)
                    {
                        ps.AddParameter(param.Key.ToString(), param.Value);
                    }
                }

                // Invoke blocks until the script finishes, so output reaches the pipeline only at
                // the end rather than as it is produced.
                var results = ps.Invoke();
                // Write all objects to the pipeline
                foreach (var obj in results)
                {
                    WriteObject(obj);
                }

                // Check for any errors and write them properly
                if (ps.HadErrors)
                {
                    foreach (var error in ps.Streams.Error)
                    {
                        // Errors are passed on as non-terminating, so the cmdlet continues and
                        // callers see them alongside the results.
                        WriteError(error);
                    }
                }
            }
        }

        private void ExecuteWithCredentials(string script, System.Collections.Hashtable scriptParameters, PSCredential credential)
        {
            var userName = credential.UserName;
            var domain = "";
            
            if (userName.Contains("\\"))
            {
                var parts = userName.Split('\\');
                domain = parts[0];
                userName = parts[1];
            }
            else if (userName.Contains("@"))
            {
                // A user principal name (user@domain) is passed whole: the logon takes it only with no domain.
                domain = null;
            }

            // Base64 encode the script to handle special characters
            var encodedScript = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(script));
            
            // Serialize parameters to base64 if they exist
            var parametersBase64 = "";
            // PSSerializer carries the hashtable's keys and values through the text round-trip,
            // and the child turns the XML back into a hashtable to splat.
            if (scriptParameters != null)
            {
                var serializedParameters = PSSerializer.Serialize(scriptParameters);
                parametersBase64 = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(serializedParameters));
            }

            // Create a script block that will run under the new context
            var runScript = @"
                $script = [System.Text.Encoding]::UTF8.GetString([Convert]::FromBase64String('{0}'));
                $params = @{{}};
                if ('{1}' -ne '') {{
                    $xml = [System.Text.Encoding]::UTF8.GetString([Convert]::FromBase64String('{1}'));
                    $params = [System.Management.Automation.PSSerializer]::Deserialize($xml);
                }}
                & ([ScriptBlock]::Create($script)) @params;
            ";
            
            // Doubled braces in the template survive formatting as literal braces, while {0} and
            // {1} receive the base64 strings; base64 has no quote characters, so the values cannot
            // end the single-quoted PowerShell literals they are placed in.
            runScript = string.Format(runScript, encodedScript, parametersBase64);

            // Convert to base64 for safe command line passing
            var encodedRunScript = Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(runScript));

            try
            {
                // Execute PowerShell with the run script
                using (var process = new System.Diagnostics.Process())
                {
                    process.StartInfo.FileName = "powershell.exe";
                    // -EncodedCommand expects base64 of UTF-16LE text, which is why the outer
                    // script was encoded with Encoding.Unicode rather than UTF-8.
                    process.StartInfo.Arguments = $"-NoProfile -ExecutionPolicy Bypass -EncodedCommand {encodedRunScript}";
                    // UseShellExecute must be false both to redirect the streams and to start the
                    // process under the supplied user name and password.
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.RedirectStandardOutput = true;
                    process.StartInfo.RedirectStandardError = true;
                    process.StartInfo.UserName = userName;
                    process.StartInfo.Password = credential.Password;
                    process.StartInfo.Domain = domain;

                    process.Start();
                    // Standard error is drained asynchronously while standard output is read to
                    // the end, so a child filling one pipe cannot stall while the other is being
                    // read.
                    var errorTask = process.StandardError.ReadToEndAsync();
                    string output = process.StandardOutput.ReadToEnd();
                    string error = errorTask.Result;
                    process.WaitForExit();

                    if (!string.IsNullOrEmpty(output))
                    {
                        // All standard output arrives as one string, not as separate objects as in
                        // the in-process path.
                        WriteObject(output);
                    }
                    if (!string.IsNullOrEmpty(error))
                    {
                        WriteError(new ErrorRecord(
                            new Exception(error), 
                            "ScriptExecutionError",
                            ErrorCategory.InvalidOperation,
                            null));
                    }
                    // A non-zero exit code stops the pipeline even after any output and error have
                    // already been written.
                    if (process.ExitCode != 0)
                    {
                        ThrowTerminatingError(new ErrorRecord(
                            new Exception($"Process exited with code {process.ExitCode}: {error}"),
                            "ProcessFailed",
                            ErrorCategory.InvalidOperation,
                            null));
                    }
                }
            }
            catch (System.ComponentModel.Win32Exception w32ex)
            {
                // Process.Start raises Win32Exception when it cannot start the process, such as
                // when the logon with these credentials fails; it is reported as an authentication
                // error carrying the credential object.
                ThrowTerminatingError(new ErrorRecord(w32ex, "CredentialError", ErrorCategory.AuthenticationError, credential));
            }
        }
    }
}
