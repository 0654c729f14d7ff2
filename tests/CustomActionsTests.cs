/*
 * Runs the setup's custom actions against a private Mono registry store and a scratch current
 * directory, then checks the registry keys and Start Menu folder they leave behind. The static
 * constructor redirects the store and the directory once, and the instance constructor wipes
 * HKLM\Software before each test, so every test starts from an empty store. InstallClosingBoxes
 * lets Install run unattended by closing any form it opens, and it returns the captions so the
 * licence tests can count the boxes shown.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace ALRINO.PinPoint
{
  // One class, so that no two tests use the one registry store at once.
  public class CustomActionsTests
  {
    const string General = @"Software\Telvetia\PinPoint\General";
    const string Uninstall = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\PinPoint Astrometric Engine";
    // Where MONO_IOMAP=all puts the code's C:\Documents and Settings\... below the current directory.
    const string StartMenu = "C:/Documents and Settings/All Users/Start Menu/Programs/PinPoint Engine";
    const string LeSerial = "LE-SERIAL-PLACEHOLDER";

    static CustomActionsTests()
    {
      // Mono reads this once, at the first registry call: the tests keep to a store of their own.
      Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", NewFolder());
      // A fresh temporary folder as the current directory keeps the Start Menu files the tests
      // create out of the run's own working directory.
      Environment.CurrentDirectory = NewFolder();
    }

    public CustomActionsTests()
    {
      // xUnit builds a new instance for each test, so this clears every key the previous test
      // left. Passing false means a missing Software key raises no error.
      Registry.LocalMachine.DeleteSubKeyTree("Software", false);
    }

    static string NewFolder()
    {
      // GetRandomFileName gives a new name on each call, so each call returns a new, empty folder.
      string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
      Directory.CreateDirectory(path);
      return path;
    }

    static void WriteGeneral(params string[] nameValues)
    {
      using (RegistryKey key = Registry.LocalMachine.CreateSubKey(General))
        for (int i = 0; i < nameValues.Length; i += 2) key.SetValue(nameValues[i], nameValues[i + 1]);
    }

    // Runs Install as the setup does, closing each box it shows; returns the boxes' captions.
    static List<string> InstallClosingBoxes()
    {
      var captions = new List<string>();
      // The Windows Forms timer ticks while a shown box runs its message loop, so each box Install
      // shows is closed within about 200 ms. If no box appears, the list stays empty.
      var timer = new Timer { Interval = 200 };
      timer.Tick += (s, e) =>
      {
        // ToList copies the open forms first, because closing a form removes it from OpenForms
        // during the loop.
        foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
        {
          captions.Add(form.Text);
          form.Close();
        }
      };
      timer.Start();
      new CustomActions().Install(new Hashtable());
      timer.Dispose();
      return captions;
    }

    [Fact]
    public void Install_UpgradesLeLicence()
    {
      WriteGeneral("Serial", LeSerial, "Name", "Observer");

      Assert.Equal(new[] { "PinPoint Installer" }, InstallClosingBoxes());
      using (RegistryKey key = Registry.LocalMachine.OpenSubKey(General))
      {
        Assert.Null(key.GetValue("Serial"));
        Assert.Null(key.GetValue("Name"));
      }
    }

    [Fact]
    public void Install_KeepsOtherSerial_AndClearsLeSerialWithoutName()
    {
      WriteGeneral("Serial", "FULL-123", "Name", "Observer");
      Assert.Empty(InstallClosingBoxes());
      using (RegistryKey key = Registry.LocalMachine.OpenSubKey(General))
      {
        Assert.Equal("FULL-123", key.GetValue("Serial"));
        Assert.Equal("Observer", key.GetValue("Name"));
      }

      // The second case starts from a rebuilt key holding only the LE serial. It expects one box
      // and no values left afterwards.
      Registry.LocalMachine.DeleteSubKeyTree(General);
      WriteGeneral("Serial", LeSerial);
      Assert.Single(InstallClosingBoxes());
      using (RegistryKey key = Registry.LocalMachine.OpenSubKey(General))
        Assert.Empty(key.GetValueNames());
    }

    [Fact]
    public void Commit_RemovesOldVersionLeftovers()
    {
      // The subkey makes the Uninstall key non-empty, so the test only passes if the whole tree is
      // removed.
      Registry.LocalMachine.CreateSubKey(Uninstall + @"\Sub").Close();
      Directory.CreateDirectory(StartMenu);
      File.WriteAllText(StartMenu + "/PinPoint.lnk", "");

      var state = new Hashtable();
      var actions = new CustomActions();
      actions.Install(state);
      actions.Commit(state);

      Assert.Null(Registry.LocalMachine.OpenSubKey(Uninstall));
      Assert.False(Directory.Exists(StartMenu));
    }

    [Fact]
    public void Uninstall_RestoresLeLicence()
    {
      // These values stand for a full licence. Uninstall is expected to swap them for the LE user
      // and serial.
      WriteGeneral("UpgradeProtExpires", "2027-01-01", "Email", "a@b.c");

      new CustomActions().Uninstall(new Hashtable());

      using (RegistryKey key = Registry.LocalMachine.OpenSubKey(General))
      {
        Assert.Equal("MaxIm DL", key.GetValue("User"));
        Assert.Equal(LeSerial, key.GetValue("Serial"));
        Assert.Null(key.GetValue("UpgradeProtExpires"));
        Assert.Null(key.GetValue("Email"));
      }
    }

    [Fact]
    public void CommitAndUninstall_WithNothingThere_ChangeNothing()
    {
      var state = new Hashtable();
      var actions = new CustomActions();
      actions.Install(state);
      actions.Commit(state);
      // Uninstall gets a fresh state, as it does when the program runs with /u.
      actions.Uninstall(new Hashtable());

      Assert.Null(Registry.LocalMachine.OpenSubKey(General));
    }
  }
}
