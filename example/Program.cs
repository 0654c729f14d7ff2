using System.Collections;

namespace ALRINO.PinPoint
{
  // Does the setup's part: Install then Commit on one state, or Uninstall given /u.
  static class Program
  {
    static void Main(string[] args)
    {
      var actions = new CustomActions();
      var state = new Hashtable();
      if (args.Length > 0 && args[0] == "/u")
      {
        actions.Uninstall(state);
        return;
      }
      actions.Install(state);
      actions.Commit(state);
    }
  }
}
