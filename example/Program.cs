using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using DiagnoseFramework;
using DiagnoseFramework.K2CP;

/// <summary>
/// Runs one protocol class against the adapter stand-in with the script of the given file.
/// Lines are Name=Value: Protocol names the class; Init, Request and KeepAlive give commands and
/// Block the adapter's script blocks, each in hex and repeatable; any other name is a
/// ProtocolConfig value. Lines starting with # are comments.
/// </summary>
internal static class Program
{
    private static int Main(string[] args)
    {
        // Exactly one argument, the script file, is accepted; anything else exits with 2 before
        // the file is read or the port is opened.
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: dotnet run --project example -- <file>");
            return 2;
        }

        var config = new ProtocolConfig();
        string protocolName = null;
        var initialCommands = new List<byte[]>();
        var requests = new List<byte[]>();
        var blocks = new List<byte[]>();
        CommandContainer[] keepAlive = null;
        foreach (var rawLine in File.ReadAllLines(args[0]))
        {
            var line = rawLine.Trim();
            if (line.Length == 0 || line.StartsWith("#"))
            {
                continue;
            }
            // Every other line must hold an =. Only the first = splits the line, so a value may
            // contain more of them.
            var separator = line.IndexOf('=');
            var name = line.Substring(0, separator).Trim();
            var value = line.Substring(separator + 1).Trim();
            switch (name)
            {
                case "Protocol":
                    protocolName = value;
                    break;
                case "Init":
                    initialCommands.Add(ParseHex(value));
                    break;
                case "Request":
                    requests.Add(ParseHex(value));
                    break;
                case "KeepAlive":
                    // Init, Request and Block lines add up in file order, but a later KeepAlive
                    // line replaces an earlier one. With no KeepAlive line, null goes to
                    // KeepAlive.
                    keepAlive = new[] { new CommandContainer { command = ParseHex(value) } };
                    break;
                case "Block":
                    blocks.Add(ParseHex(value));
                    break;
                default:
                    // The name must match a ProtocolConfig property exactly, case included.
                    var property = typeof(ProtocolConfig).GetProperty(name);
                    property.SetValue(config, ParseValue(value, property.PropertyType));
                    break;
            }
        }

        var adapter = new AdapterDevice(blocks.ToArray());
        // Constructing MicroCAN2 opens port 1 on the adapter.
        var microCAN2 = new MicroCAN2(adapter, 1);
        // A missing or unknown Protocol name throws here, because the lookup is told to fail
        // rather than return null. The class needs a constructor that takes a ProtocolConfig and a
        // MicroCAN2.
        var protocolType = typeof(IProtocol).Assembly.GetType("DiagnoseFramework.K2CP." + protocolName, true);
        var protocol = (IProtocol)Activator.CreateInstance(protocolType, config, microCAN2);

        List<byte[]> initResults;
        Console.WriteLine(protocolName + " initialized: " + protocol.Initialize(initialCommands, out initResults));
        foreach (var initResult in initResults)
        {
            Console.WriteLine("init result: " + initResult.ConvertBytesToHexString());
        }
        var replies = protocol.SendRead(requests);
        for (var i = 0; i < replies.Count; i++)
        {
            Console.WriteLine("reply " + (i + 1) + ": " + replies[i].ConvertBytesToHexString());
        }
        protocol.KeepAlive(keepAlive);
        protocol.Disconnect();
        foreach (var written in adapter.Written)
        {
            Console.WriteLine("written: " + written.ConvertBytesToHexString());
        }
        return 0;
    }

    private static byte[] ParseHex(string value)
    {
        // Spaces are ignored and each pair of digits is one byte, e.g. "0E 01" gives 0x0E 0x01.
        // With an odd digit count the last digit is left out, and no 0x prefix is accepted.
        var digits = value.Replace(" ", "");
        var bytes = new byte[digits.Length / 2];
        for (var i = 0; i < bytes.Length; i++)
        {
            bytes[i] = byte.Parse(digits.Substring(i * 2, 2), NumberStyles.HexNumber);
        }
        return bytes;
    }

    /// <summary>
    /// Numbers are decimal, or hex with 0x in front; a byte array is hex.
    /// </summary>
    private static object ParseValue(string value, Type type)
    {
        if (type == typeof(string))
        {
            return value;
        }
        if (type == typeof(byte[]))
        {
            return ParseHex(value);
        }
        // Enum values go by member name, case-sensitive.
        if (type.IsEnum)
        {
            return Enum.Parse(type, value);
        }
        // Negative numbers do not parse. Convert.ChangeType throws OverflowException when the
        // number does not fit the property, e.g. 0x1FF for a byte.
        var number = value.StartsWith("0x")
            ? ulong.Parse(value.Substring(2), NumberStyles.HexNumber)
            : ulong.Parse(value);
        return Convert.ChangeType(number, type);
    }
}
