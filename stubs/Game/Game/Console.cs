// Stand-in for the game's console: commands registered from the loaded mods plus the game's own
// `help` and `sg NAME VALUE`; a remote client's lines run with its ClientInfo and their output
// goes back to it.
using System;
using System.Collections.Generic;
using System.Linq;

public class CommandSenderInfo
{
    public ClientInfo RemoteClientInfo;
    public bool IsLocalGame;
}

public abstract class ConsoleCmdAbstract
{
    public abstract string[] getCommands();
    public abstract string getDescription();
    public virtual string getHelp() => null;
    public abstract void Execute(List<string> _params, CommandSenderInfo _senderInfo);
}

public class SdtdConsole
{
    public static readonly SdtdConsole Instance = new SdtdConsole();
    private readonly List<ConsoleCmdAbstract> _commands = new List<ConsoleCmdAbstract>();
    private readonly List<string> _capture = new List<string>();
    private bool _capturing;

    // Where output goes when no command captures it (the console window).
    public event Action<string> Printed;

    public void RegisterCommand(ConsoleCmdAbstract _cmd) => _commands.Add(_cmd);

    public void Output(string _line)
    {
        if (_capturing)
            _capture.Add(_line);
        else
            Printed?.Invoke(_line);
    }

    // Runs one console line and returns what it printed.
    public List<string> ExecuteSync(string _line, ClientInfo _sender)
    {
        List<string> words = Split(_line);
        _capture.Clear();
        _capturing = true;
        try
        {
            if (words.Count == 0)
                return new List<string>();
            string name = words[0];
            List<string> args = words.Skip(1).ToList();
            if (name.EqualsCaseInsensitive("help"))
                Help(args);
            else if (name.EqualsCaseInsensitive("sg"))
                SetGamePref(args);
            else
            {
                ConsoleCmdAbstract cmd = _commands.FirstOrDefault(c => c.getCommands().Any(n => n.EqualsCaseInsensitive(name)));
                if (cmd == null)
                    Output($"*** ERROR: unknown command '{name}'");
                else
                    cmd.Execute(args, new CommandSenderInfo { RemoteClientInfo = _sender, IsLocalGame = _sender == null });
            }
        }
        catch (Exception ex)
        {
            Output("*** ERROR: Executing command '" + _line + "' failed: " + ex.Message);
        }
        finally
        {
            _capturing = false;
        }
        return new List<string>(_capture);
    }

    private void Help(List<string> _args)
    {
        if (_args.Count == 0)
        {
            Output("*** Commands ***");
            Output(" help [command] => Prints the help of a command, or lists the commands");
            Output(" sg <name> <value> => Sets a game pref");
            foreach (ConsoleCmdAbstract c in _commands)
                Output($" {string.Join(" ", c.getCommands())} => {c.getDescription()}");
            return;
        }
        ConsoleCmdAbstract cmd = _commands.FirstOrDefault(c => c.getCommands().Any(n => n.EqualsCaseInsensitive(_args[0])));
        if (cmd == null)
        {
            Output($"No command or variable with name \"{_args[0]}\"");
            return;
        }
        Output("*** Command: " + string.Join(" ", cmd.getCommands()) + " ***");
        Output(cmd.getHelp() ?? cmd.getDescription());
    }

    private void SetGamePref(List<string> _args)
    {
        if (_args.Count != 2 || !Enum.TryParse(_args[0], true, out EnumGamePrefs pref) || !int.TryParse(_args[1], out int value))
        {
            Output("Usage: sg <name> <int value>, e.g. sg SaveDataLimit -1");
            return;
        }
        GamePrefs.Set(pref, value);
        GamePrefs.Save();
        Output($"{pref} = {value}");
    }

    private static List<string> Split(string _line)
    {
        var words = new List<string>();
        // Words are split on spaces only, so quotes do not group words and stay inside the
        // arguments; in the game's console a quoted argument may hold spaces.
        foreach (string w in (_line ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries))
            words.Add(w);
        return words;
    }
}
