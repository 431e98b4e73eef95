/*
 * Stand-in for the game's console (not the real game): commands registered by the host, a typed
 * line run by its first word with the rest as parameters, `help` and `help <command>`, and every
 * output line written to standard output and kept for the host.
 */
using System;
using System.Collections.Generic;
using System.Linq;

public abstract class ConsoleCmdAbstract
{
    public abstract string[] getCommands();
    public abstract string getDescription();
    public virtual string getHelp() { return null; }
    public abstract void Execute(List<string> _params, CommandSenderInfo _senderInfo);
}

public class ClientInfo
{
    public int entityId;
}

public struct CommandSenderInfo
{
    // the remote client that typed the command; null for the local console.
    public ClientInfo RemoteClientInfo;
}

public class SdtdConsole
{
    public static SdtdConsole Instance = new SdtdConsole();

    private readonly List<ConsoleCmdAbstract> commands = new List<ConsoleCmdAbstract>();
    // every line output, for the host to read back.
    public readonly List<string> Lines = new List<string>();

    public void Output(string _line)
    {
        Lines.Add(_line);
        Console.WriteLine(_line);
    }

    public void RegisterCommand(ConsoleCmdAbstract _command)
    {
        commands.Add(_command);
    }

    // runs one typed line and gives back the lines it output.
    public List<string> ExecuteSync(string _line, CommandSenderInfo _sender)
    {
        int _start = Lines.Count;
        List<string> _words = _line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        if (_words.Count == 0)
        {
            return new List<string>();
        }
        if (_words[0] == "help")
        {
            Help(_words.Skip(1).FirstOrDefault());
        }
        else
        {
            ConsoleCmdAbstract _command = Find(_words[0]);
            if (_command == null)
            {
                Output("*** ERROR: unknown command '" + _words[0] + "'");
            }
            else
            {
                _command.Execute(_words.Skip(1).ToList(), _sender);
            }
        }
        return Lines.Skip(_start).ToList();
    }

    private ConsoleCmdAbstract Find(string _name)
    {
        return commands.FirstOrDefault(_c => _c.getCommands().Contains(_name));
    }

    private void Help(string _name)
    {
        if (_name == null)
        {
            Output("help - this list, or a command's help with help <command>");
            foreach (ConsoleCmdAbstract _c in commands)
            {
                Output(string.Join(", ", _c.getCommands()) + " - " + _c.getDescription());
            }
            return;
        }
        ConsoleCmdAbstract _command = Find(_name);
        Output(_command == null ? "*** ERROR: unknown command '" + _name + "'" : _command.getHelp() ?? _command.getDescription());
    }
}
