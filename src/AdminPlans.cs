/*
 * Builds PowerShell scripts, as text, for administrative changes: inbound firewall rules for a
 * chosen program, an SMB share of one data folder, and the undoing of that share. Each builder
 * first validates its input in C#. It then embeds every value through Q as a single-quoted literal
 * and returns the script without running it. The share scripts begin with ImportSmb. Share's
 * script writes a state.json backup that Unshare later reads back. Each script checks the machine
 * state again when it runs and, if a later step fails, rolls back what it created.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Web.Script.Serialization;

namespace EnlaceLAN
{
    public static class AdminPlans
    {
        /// <summary>
        /// PowerShell prelude placed before the Share and Unshare scripts, so the SmbShare cmdlets
        /// are loaded before use; the import is skipped when the module is already loaded.
        /// </summary>
        public const string ImportSmb =
            "\r\n" +
            "if(-not(Get-Module SmbShare)){\r\n" +
            "    $savedCulture=[Threading.Thread]::CurrentThread.CurrentUICulture\r\n" +
            "    try {\r\n" +
            "        # Some Windows installations lack es-ES module resources. This changes only\r\n" +
            "        # this thread while importing the built-in module, never the Windows language.\r\n" +
            "        [Threading.Thread]::CurrentThread.CurrentUICulture=[Globalization.CultureInfo]::GetCultureInfo('en-US')\r\n" +
            "        Import-Module SmbShare -ErrorAction Stop\r\n" +
            "    } finally {[Threading.Thread]::CurrentThread.CurrentUICulture=$savedCulture}\r\n" +
            "}\r\n";

        /// <summary>
        /// Quotes a value as a PowerShell single-quoted literal, where the only escaping needed is
        /// doubling an embedded quote: it's becomes 'it''s'. Inside single quotes, $ and backticks
        /// stay literal, so paths and names are not expanded. A null value throws
        /// NullReferenceException.
        /// </summary>
        public static string Q(string value)
        {
            return "'" + value.Replace("'", "''") + "'";
        }

        /// <summary>
        /// Returns a script that creates one inbound Allow rule for the program per protocol, TCP
        /// and UDP, limited to the Private profile and the local subnet. With app true the rules
        /// open only UDP 49371 and TCP 49372; otherwise they open any local port. An existing rule
        /// with the same name is left alone when it matches every expected setting and raises an
        /// error otherwise, so a second run leaves the first run's rules as they are.
        /// </summary>
        public static string Firewall(string program, bool app)
        {
            // Normalizing first turns relative paths and . or .. segments into one absolute path,
            // which is then both checked and hashed.
            program = Path.GetFullPath(program);
            if (!File.Exists(program) || !program.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                throw new IOException("Seleccione un ejecutable existente.");
            // Rule names use the first 12 hex characters of the SHA-256 of the lower-cased full
            // path, so a program gets the same names whatever its letter case: EnlaceLAN-<12
            // hex>-TCP and EnlaceLAN-<12 hex>-UDP.
            string hash;
            using (SHA256 sha = SHA256.Create())
                hash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(program.ToLowerInvariant()))).Replace("-", "").Substring(0, 12);
            // app.ToString() lower-cased gives True→$true or False→$false as a PowerShell literal.
            // $created holds only the rules made by this run. The catch removes just those and
            // rethrows, so a failure on UDP undoes the TCP rule made a moment before but never
            // removes a rule that already existed. The protocol of an existing rule is accepted
            // either by name or by number (6 for TCP, 17 for UDP).
            return "$program=" + Q(program) + "; $base=" + Q("EnlaceLAN-" + hash) + "; $isApp=$" + app.ToString().ToLowerInvariant() + "\r\n" +
                "$created=@()\r\n" +
                "try {\r\n" +
                "    foreach($proto in @('TCP','UDP')) {\r\n" +
                "        $name=$base+'-'+$proto\r\n" +
                "        $port=if($isApp){if($proto -eq 'UDP'){'49371'}else{'49372'}}else{'Any'}\r\n" +
                "        $existing=Get-NetFirewallRule -Name $name -PolicyStore PersistentStore -ErrorAction SilentlyContinue\r\n" +
                "        if($existing){\r\n" +
                "            $application=$existing | Get-NetFirewallApplicationFilter\r\n" +
                "            $address=$existing | Get-NetFirewallAddressFilter\r\n" +
                "            $ports=$existing | Get-NetFirewallPortFilter\r\n" +
                "            $expectedProtocol=if($proto -eq 'TCP'){'6'}else{'17'}\r\n" +
                "            if($existing.Group -ne 'EnlaceLAN' -or $existing.Enabled.ToString() -ne 'True' -or\r\n" +
                "               $existing.Profile.ToString() -ne 'Private' -or $existing.Action.ToString() -ne 'Allow' -or\r\n" +
                "               $existing.Direction.ToString() -ne 'Inbound' -or $application.Program -ne $program -or\r\n" +
                "               (@($address.RemoteAddress) -join ',') -ne 'LocalSubnet' -or\r\n" +
                "               (@($ports.LocalPort) -join ',') -ne $port -or\r\n" +
                "               $ports.Protocol.ToString() -notin @($proto,$expectedProtocol)){\r\n" +
                "                throw ('Existe una regla diferente con este nombre; no se modifico: '+$name)\r\n" +
                "            }\r\n" +
                "            continue\r\n" +
                "        }\r\n" +
                "        New-NetFirewallRule -Name $name -DisplayName ('Enlace LAN - '+[IO.Path]::GetFileName($program)+' - '+$proto) `\r\n" +
                "            -Group 'EnlaceLAN' -PolicyStore PersistentStore -Direction Inbound -Action Allow -Enabled True `\r\n" +
                "            -Profile Private -RemoteAddress LocalSubnet -Program $program -Protocol $proto -LocalPort $port | Out-Null\r\n" +
                "        $created+= $name\r\n" +
                "    }\r\n" +
                "    Write-Host 'Reglas preparadas solo para red Privada y subred local. No se modificaron reglas ajenas.'\r\n" +
                "} catch {\r\n" +
                "    $failure=$_\r\n" +
                "    foreach($name in $created){Remove-NetFirewallRule -Name $name -PolicyStore PersistentStore -ErrorAction Continue}\r\n" +
                "    throw $failure\r\n" +
                "}\r\n";
        }

        /// <summary>
        /// Returns a script that shares one folder as EnlaceLAN with change access for the current
        /// user. It grants that user's SID Modify on the folder tree and opens TCP 445 for the
        /// Private profile and the local subnet. The folder must exist and must not be a drive
        /// root. It must also not be, or lie inside, Windows, either Program Files folder or the
        /// common application data folder.
        /// </summary>
        public static string Share(string folder)
        {
            string full = Path.GetFullPath(folder);
            if (!Directory.Exists(full))
                throw new IOException("La carpeta no existe.");
            string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string root = Path.GetPathRoot(full);
            string trimmed = full.TrimEnd('\\');
            // Drive root example: D:\ trims to D:, which equals its root trimmed, so it is
            // refused; D:\Datos is accepted.
            if (trimmed.Equals(root.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase) || Inside(full, windows) || Inside(full, programFiles) ||
                Inside(full, Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)) ||
                Inside(full, Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)))
                throw new IOException("Elija una carpeta de datos concreta, no el disco ni carpetas del sistema.");
            // Walks from the folder itself up to the drive root; a junction or symbolic link
            // anywhere on that chain rejects the folder. The script repeats the same walk when it
            // runs, because the folder can change between building the script and running it.
            for (var dir = new DirectoryInfo(full); dir != null; dir = dir.Parent)
                if ((dir.Attributes & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("No se admite una carpeta que atraviese enlaces o uniones.");
            string owner, sid;
            // Owner and SID come from the identity of the process that builds the script and are
            // fixed into it. The SID feeds the ACL rule, and the name feeds the share's change
            // access.
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent()) { owner = identity.Name; sid = identity.User.Value; }
            // The script stops if the share or the EnlaceLAN-SMB rule already exists, or if
            // LanmanServer is not running with automatic start. Before changing anything, it
            // writes state.json with the original DACL into a new random folder under
            // LOCALAPPDATA. It rewrites that file with AppliedDacl only after all three changes
            // succeed, and Unshare requires AppliedDacl. Each flag lets the catch undo only
            // completed steps, in reverse order; $changedAcl is set before Set-Acl, so a failed
            // Set-Acl still triggers the restore.
            return ImportSmb +
                "$path=" + Q(full) + "; $owner=" + Q(owner) + "; $sid=" + Q(sid) + "\r\n" +
                "if(Get-SmbShare -Name 'EnlaceLAN' -ErrorAction SilentlyContinue){throw 'Ya existe el recurso EnlaceLAN; no se modifico.'}\r\n" +
                "if(Get-NetFirewallRule -Name 'EnlaceLAN-SMB' -ErrorAction SilentlyContinue){throw 'Ya existe la regla de archivos; revise la configuracion antes de repetir.'}\r\n" +
                "$dir=Get-Item -LiteralPath $path -Force\r\n" +
                "for($p=$dir;$null -ne $p;$p=$p.Parent){\r\n" +
                "    if($p.Attributes -band [IO.FileAttributes]::ReparsePoint){throw 'La ruta atraviesa un enlace o union'}\r\n" +
                "}\r\n" +
                "$service=Get-CimInstance Win32_Service -Filter \"Name='LanmanServer'\"\r\n" +
                "# Changing a disabled/stopped server has wider consequences; do not change it implicitly.\r\n" +
                "if($service.State -ne 'Running' -or $service.StartMode -ne 'Auto'){\r\n" +
                "    throw 'El servicio de archivos debe estar iniciado y en inicio Automatico. Reviselo en services.msc antes de continuar.'\r\n" +
                "}\r\n" +
                "$backup=Join-Path $env:LOCALAPPDATA ('EnlaceLAN\\share-backup-'+[guid]::NewGuid().ToString('N'))\r\n" +
                "New-Item -ItemType Directory -Path $backup -Force | Out-Null\r\n" +
                "$original=Get-Acl -LiteralPath $path\r\n" +
                "$before=$original.GetSecurityDescriptorSddlForm([Security.AccessControl.AccessControlSections]::Access)\r\n" +
                "$metadata=@{Path=$path;Share='EnlaceLAN';OriginalDacl=$before;Owner=$owner}\r\n" +
                "$metadata | ConvertTo-Json | Set-Content (Join-Path $backup 'state.json') -Encoding UTF8\r\n" +
                "$createdShare=$false; $createdRule=$false; $changedAcl=$false\r\n" +
                "try {\r\n" +
                "    $rule=[Security.AccessControl.FileSystemAccessRule]::new([Security.Principal.SecurityIdentifier]::new($sid),\r\n" +
                "        'Modify','ContainerInherit,ObjectInherit','None','Allow')\r\n" +
                "    $original.AddAccessRule($rule)\r\n" +
                "    $changedAcl=$true\r\n" +
                "    Set-Acl -LiteralPath $path -AclObject $original\r\n" +
                "    New-SmbShare -Name 'EnlaceLAN' -Path $path -ChangeAccess $owner -FolderEnumerationMode AccessBased | Out-Null\r\n" +
                "    $createdShare=$true\r\n" +
                "    New-NetFirewallRule -Name 'EnlaceLAN-SMB' -DisplayName 'Enlace LAN - archivos privados' -Group 'EnlaceLAN' `\r\n" +
                "        -Direction Inbound -Action Allow -Protocol TCP -LocalPort 445 -Profile Private -RemoteAddress LocalSubnet | Out-Null\r\n" +
                "    $createdRule=$true\r\n" +
                "    $after=(Get-Acl -LiteralPath $path).GetSecurityDescriptorSddlForm([Security.AccessControl.AccessControlSections]::Access)\r\n" +
                "    $metadata.AppliedDacl=$after\r\n" +
                "    $metadata | ConvertTo-Json | Set-Content (Join-Path $backup 'state.json') -Encoding UTF8\r\n" +
                "    Write-Host ('Recurso: \\\\'+$env:COMPUTERNAME+'\\EnlaceLAN')\r\n" +
                "    Write-Host ('Respaldo de permisos: '+$backup)\r\n" +
                "    Write-Host 'Use la contrasena de su cuenta de Windows desde la otra PC. El PIN de Windows Hello no es esa contrasena.'\r\n" +
                "} catch {\r\n" +
                "    $failure=$_\r\n" +
                "    if($createdRule){Remove-NetFirewallRule -Name 'EnlaceLAN-SMB' -ErrorAction Continue}\r\n" +
                "    if($createdShare){Remove-SmbShare -Name 'EnlaceLAN' -Force -ErrorAction Continue}\r\n" +
                "    if($changedAcl){\r\n" +
                "        $restore=Get-Acl -LiteralPath $path\r\n" +
                "        $restore.SetSecurityDescriptorSddlForm($before,[Security.AccessControl.AccessControlSections]::Access)\r\n" +
                "        Set-Acl -LiteralPath $path -AclObject $restore\r\n" +
                "    }\r\n" +
                "    throw $failure\r\n" +
                "}\r\n";
        }

        /// <summary>
        /// True when path equals directory or lies below it, ignoring case. Appending a backslash
        /// keeps siblings out: C:\Windows\System32 is inside C:\Windows, but C:\WindowsApps is not.
        /// A null or empty directory never matches.
        /// </summary>
        static bool Inside(string path, string directory)
        {
            if (string.IsNullOrEmpty(directory)) return false;
            if (path.Equals(directory, StringComparison.OrdinalIgnoreCase)) return true;
            return path.StartsWith(directory.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns a script that removes the EnlaceLAN share and restores the folder's original
        /// DACL, given a state.json from a share-backup folder. All four keys must be present and
        /// Share must equal EnlaceLAN. A value that is not a string throws InvalidCastException at
        /// the casts below.
        /// </summary>
        public static string Unshare(string backupFile)
        {
            var state = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(backupFile));
            if (state == null || !state.ContainsKey("Path") || !state.ContainsKey("AppliedDacl") || !state.ContainsKey("OriginalDacl") ||
                !state.ContainsKey("Share") || (string)state["Share"] != "EnlaceLAN")
                throw new IOException("Seleccione state.json de una carpeta share-backup creada por esta app.");
            string path = (string)state["Path"];
            string before = (string)state["OriginalDacl"];
            string after = (string)state["AppliedDacl"];
            // Runs Share's folder checks on the saved path: it must exist, must not be a root or
            // system folder, and must have no reparse points. The script Share returns is
            // discarded.
            Share(path);
            // Parsing the saved original DACL here makes malformed SDDL fail in C# before any
            // script is built.
            new DirectorySecurity().SetSecurityDescriptorSddlForm(before);
            // The script changes nothing unless four conditions hold: the share still points at
            // the same path, and the folder's DACL still equals the one recorded after sharing. No
            // network-opened file may lie in or under the folder, and an existing EnlaceLAN-SMB
            // rule must still be in the EnlaceLAN group. The share is removed first. If restoring
            // the DACL or removing the rule then fails, the message asks the user to keep
            // state.json, which still holds the original DACL.
            return ImportSmb +
                "$path=" + Q(path) + "; $before=" + Q(before) + "; $after=" + Q(after) + "\r\n" +
                "$share=Get-SmbShare -Name 'EnlaceLAN' -ErrorAction Stop\r\n" +
                "if($share.Path -ne $path){throw 'El recurso ahora apunta a otra carpeta. No se modifico.'}\r\n" +
                "$current=Get-Acl -LiteralPath $path\r\n" +
                "if($current.GetSecurityDescriptorSddlForm([Security.AccessControl.AccessControlSections]::Access) -ne $after){\r\n" +
                "    throw 'Los permisos cambiaron despues de compartir. No se sobrescribiran; revise manualmente.'\r\n" +
                "}\r\n" +
                "$open=@(Get-SmbOpenFile | Where-Object {$_.Path -eq $path -or $_.Path.StartsWith($path.TrimEnd('\\')+'\\',[StringComparison]::OrdinalIgnoreCase)})\r\n" +
                "if($open.Count -gt 0){throw 'Hay archivos abiertos por red. Cierrelos antes de dejar de compartir.'}\r\n" +
                "$fw=Get-NetFirewallRule -Name 'EnlaceLAN-SMB' -ErrorAction SilentlyContinue\r\n" +
                "if($fw -and $fw.Group -ne 'EnlaceLAN'){throw 'La regla ya no pertenece a la app; no se modifico.'}\r\n" +
                "# Delete only our share after validating its exact path and current ACL.\r\n" +
                "Remove-SmbShare -Name 'EnlaceLAN' -Force\r\n" +
                "try {\r\n" +
                "    $current.SetSecurityDescriptorSddlForm($before,[Security.AccessControl.AccessControlSections]::Access)\r\n" +
                "    Set-Acl -LiteralPath $path -AclObject $current\r\n" +
                "    if($fw){Remove-NetFirewallRule -Name 'EnlaceLAN-SMB'}\r\n" +
                "} catch {\r\n" +
                "    Write-Host 'Se retiro el recurso, pero la restauracion de permisos o regla no se completo. Conserve state.json.' -ForegroundColor Yellow\r\n" +
                "    throw\r\n" +
                "}\r\n" +
                "Write-Host 'Se dejo de compartir y se restauraron los permisos originales. Los archivos no se borraron.'\r\n";
        }
    }
}
