using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.Collections;
using System.Windows.Forms;
using Microsoft.Win32;
using System.IO;

namespace ALRINO
{
  namespace PinPoint
  {
    [RunInstaller(true)]
    public partial class CustomActions : System.Configuration.Install.Installer
    {
      public CustomActions()
      {
        InitializeComponent();
      }

      [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.Demand)] 
      public override void Install(IDictionary savedState)
      {
        base.Install(savedState);

        // Check for full PinPoint license.
        RegistryKey telvetia_key = null;
        string serial_num = "";
        try
        {
          telvetia_key = Registry.LocalMachine.OpenSubKey(@"Software\Telvetia\ACP\General", RegistryKeyPermissionCheck.ReadSubTree);
          // If the key is missing, OpenSubKey returns null and this line throws; the catch leaves
          // serial_num empty, so the LE check below still runs.
          serial_num = (string)telvetia_key.GetValue("Serial", "");
        }
        catch (Exception)
        {
        }
        finally
        {
          if (telvetia_key != null) telvetia_key.Close();
        }

        // Any non-empty ACP serial counts as a full licence, and the LE entries are left
        // untouched.
        if (serial_num != "")
        {
          // Current PinPoint license is fine, no upgrade needed.
          return;
        }

        // No full PinPoint license, does LE license exist?
        telvetia_key = null;
        serial_num = "";
        try
        {
          telvetia_key = Registry.LocalMachine.OpenSubKey(@"Software\Telvetia\PinPoint\General", RegistryKeyPermissionCheck.ReadWriteSubTree);
          serial_num = (string)telvetia_key.GetValue("Serial", "");
          // Only the LE serial is cleared; any other serial under this key is kept.
          if (serial_num == "LE-SERIAL-PLACEHOLDER")
          {
            MessageBox.Show("Your free PinPoint LE has been upgraded to the full PinPoint package.",
              "PinPoint Installer", MessageBoxButtons.OK, MessageBoxIcon.Information);

            // Serial is removed before Name, so if deleting Name throws, the LE serial is already
            // gone.
            telvetia_key.DeleteValue("Serial");
            // DeleteValue throws when the value does not exist, so it is only called for a
            // non-empty Name.
            if ((string)telvetia_key.GetValue("Name", "") != "")
            {
              // May throw exception: "Cannot write to the registry key."
              telvetia_key.DeleteValue("Name");
            }
          }
        }
        catch (Exception)
        {
        }
        finally
        {
          if (telvetia_key != null) telvetia_key.Close();
        }
      }

      [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.Demand)] 
      public override void Commit(IDictionary savedState)
      {
        base.Commit(savedState);

        RegistryKey uninstall_key = null;
        try
        {
          uninstall_key = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall",
            RegistryKeyPermissionCheck.ReadWriteSubTree);
          // DeleteSubKeyTree throws when the entry is absent; the catch treats that as nothing to
          // remove.
          uninstall_key.DeleteSubKeyTree("PinPoint Astrometric Engine");
        }
        catch (Exception)
        {
        }
        finally
        {
          if (uninstall_key != null) uninstall_key.Close();
        }

        // Directory structure is platform dependent, haven't found a good SpecialDirectories property for this.
        // C:\Documents and Settings\??? is proper default for installation in Windows XP
        // C:\Program Data\??? is proper default for installation in Windows Vista and up
        string path = @"C:\Documents and Settings\All Users\Start Menu\Programs";
        try
        {
          Directory.Delete(path + @"\PinPoint Engine", true);
        }
        catch (Exception)
        {
        }

        // Also try the Start Menu programs folder reported by the system.
        path = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
        // Each folder has its own try, so a missing first folder does not stop the second delete.
        try
        {
          Directory.Delete(path + @"\PinPoint Engine", true);
        }
        catch (Exception)
        {
        }
      }

      [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.Demand)] 
      public override void Uninstall(IDictionary savedState)
      {
        base.Uninstall(savedState);

        // Restore the LE license.
        RegistryKey telvetia_key = null;
        try
        {
          // OpenSubKey does not create the key; if it is missing, SetValue throws on null and
          // nothing is restored.
          telvetia_key = Registry.LocalMachine.OpenSubKey(@"Software\Telvetia\PinPoint\General", RegistryKeyPermissionCheck.ReadWriteSubTree);
          telvetia_key.SetValue("User", @"MaxIm DL");
          telvetia_key.SetValue("Serial", @"LE-SERIAL-PLACEHOLDER");

          // Checked first because DeleteValue throws on a missing value.
          if ((string)telvetia_key.GetValue("UpgradeProtExpires", "") != "")
          {
            // May throw exception: "Cannot write to the registry key."
            telvetia_key.DeleteValue("UpgradeProtExpires");
          }
          if ((string)telvetia_key.GetValue("Email", "") != "")
          {
            // May throw exception: "Cannot write to the registry key."
            telvetia_key.DeleteValue("Email");
          }
        }
        catch (Exception)
        {
          // No helpful info we can report here.
          return;
        }
        finally
        {
          if (telvetia_key != null) telvetia_key.Close();
        }
      }
    }
  }
}
