/*
 * Turns each config line into a keyword and arguments and hands them to the ICommandHandler
 * registered under that keyword, together with the shared CommandContext used for object and asset
 * lookups. Handlers are registered up front. Keyword lookup ignores case, and a later handler with
 * the same keyword replaces an earlier one.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;

namespace qol.CommandProcessing.Core;

public interface ICommandHandler
{
    string Keyword { get; }
    // The last argument takes the rest of the line, so a value may hold spaces.
    int ArgCount { get; }
    void Handle(string[] args, CommandContext context);
}

public class CommandDispatcher
{
    private static readonly char[] Separators = { ' ', '\t' };
    private readonly ManualLogSource logger;
    private readonly Dictionary<string, ICommandHandler> handlers = new Dictionary<string, ICommandHandler>(StringComparer.OrdinalIgnoreCase);

    public CommandDispatcher(ManualLogSource logger) => this.logger = logger;

    public void RegisterHandlers(params ICommandHandler[] list)
    {
        foreach (ICommandHandler handler in list)
            handlers[handler.Keyword] = handler;
    }

    // Every failure is logged with its line and swallowed, so one bad line never stops the rest of the config.
    public void ProcessLine(string line, CommandContext context)
    {
        // Splitting into at most two words keeps everything after the keyword together, e.g.
        // "field A x 1" gives "field" and "A x 1".
        string[] words = line.Trim().Split(Separators, 2, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0)
            return;
        if (!handlers.TryGetValue(words[0], out ICommandHandler handler))
        {
            logger.LogError($"[Config] Unknown command '{words[0]}': {line}");
            return;
        }
        // ArgCount caps the split, so the last argument keeps its inner spaces: "A x hello world"
        // with an ArgCount of 3 gives "A", "x" and "hello world".
        string[] args = words.Length > 1 ? words[1].Split(Separators, handler.ArgCount, StringSplitOptions.RemoveEmptyEntries) : new string[0];
        if (args.Length < handler.ArgCount)
        {
            logger.LogError($"[Config] '{handler.Keyword}' takes {handler.ArgCount} arguments: {line}");
            return;
        }
        // The last piece takes the rest of the line as it stands, so its surrounding whitespace is
        // removed before the handler sees it.
        args[args.Length - 1] = args[args.Length - 1].Trim();
        try
        {
            // "Applied" is logged only when Handle returns without throwing.
            handler.Handle(args, context);
            logger.LogInfo($"[Config] Applied: {line}");
        }
        catch (Exception ex)
        {
            logger.LogError($"[Config] Failed: {line}: {ex.Message}");
        }
    }
}
