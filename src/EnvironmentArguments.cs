using System.Text;

/// <summary>
/// Reads options of the form "key=value" from the list given to SetArguments. Until that call,
/// every lookup finds nothing.
/// </summary>
internal static class EnvironmentArguments
{
    private static char argumentSeperator = ' ';
    private static char argPairSeperator = '=';
    private static string[] arguments = null;

    public static void SetArguments(string[] args)
    {
        arguments = args;
    }

    private static void DebugArgs()
    {
        for (int i = 0; i < arguments.Length; i++)
        {
            Log(string.Format("Command {0}: {1}", i, arguments[i]));
        }
    }

    private static void Log(string text)
    {
        Custom.PatcherJALRATO.Program.Log(text);
    }

    public static bool Contains(string argumentKey)
    {
        bool result = false;

        if (arguments != null)
        {
            for (int a = 0; a < arguments.Length; a++)
            {
                string argument = arguments[a];
                // Any argument that starts with the key counts as a match, so the key "log" also
                // matches "logfile=x".
                if (argument != null && argument.Length > 0 && argument.StartsWith(argumentKey))
                {
                    result = true;
                    break;
                }
            }
        }

        return result;
    }

    public static bool TryGetValues<T>(string argumentKey, out T[] values)
    {
        return TryGetValues<T>(argumentKey, out values, argPairSeperator);
    }

    public static bool TryGetValues<T>(string argumentKey, out T[] values, char keyValueSeperator)
    {
        System.Collections.Generic.List<T> resultList = new System.Collections.Generic.List<T>();

        if (arguments != null)
        {
            for (int a = 0; a < arguments.Length; a++)
            {
                string argument = arguments[a];
                if (argument != null && argument.Length > 0 && argument.StartsWith(argumentKey))
                {
                    int keyDiv = argument.IndexOf(keyValueSeperator);

                    // keyDiv > 0 skips an argument that begins with the separator. The second test
                    // skips an empty value such as "mode=".
                    if (keyDiv > 0 && (keyDiv+1) < argument.Length)
                    {
                        string strValue = argument.Substring(keyDiv + 1);
                        // Only the first separator counts, and it must sit right after the key.
                        // For key "mode", "mode=fast" gives 9 - 4 = 5 = 4 + 1 and is accepted;
                        // "modeX=fast" gives 6 and is rejected.
                        if (argument.Length - strValue.Length == argumentKey.Length + 1)
                        {
                            try
                            {
                                // A value that fails to convert is logged and skipped, and the
                                // remaining matches are still collected.
                                T tValue = (T)System.Convert.ChangeType(strValue, typeof(T));
                                resultList.Add(tValue);
                            }
                            catch
                            {
                                Log(string.Format("FactoryBase try get argumentValue key name: {0} failed type: {1}", argumentKey, typeof(T).FullName));
                            }
                        }
                    }
                }
            }
        }

        // values is never null; when the method returns false it is an empty array.
        values = resultList.ToArray();
        if (values.Length > 0)
        {
            return true;
        }

        return false;
    }

    public static bool TryGetValue<T>(string argumentKey, out T value)
    {
        return TryGetValue<T>(argumentKey, out value, argPairSeperator);
    }

    public static bool TryGetValue<T>(string argumentKey, out T value, char keyValueSeperator)
    {
        bool result = false;
        value = default(T);

        if (arguments != null)
        {
            for (int a = 0; a < arguments.Length; a++)
            {
                string argument = arguments[a];
                if (argument != null && argument.Length > 0 && argument.StartsWith(argumentKey))
                {
                    int keyDiv = argument.IndexOf(keyValueSeperator);

                    if (keyDiv > 0 && (keyDiv + 1) < argument.Length)
                    {
                        string strValue = argument.Substring(keyDiv + 1);
                        if (argument.Length - strValue.Length == argumentKey.Length + 1)
                        {
                            try
                            {
                                value = (T)System.Convert.ChangeType(strValue, typeof(T));
                                result = true;
                            }
                            catch
                            {
                                Log(string.Format("FactoryBase try get argumentValue key name: {0} failed type: {1}", argumentKey, typeof(T).FullName));
                            }

                            // The first argument with this exact key ends the search, even if its
                            // conversion failed, so later duplicates are never read.
                            break;
                        }
                    }
                }
            }
        }

        return result;
    }

    public static void Write(StringBuilder argBuilder, string argument)
    {
        // The separator is written only between entries, so the result never starts with a space.
        if (argBuilder.Length > 0)
        {
            argBuilder.Append(argumentSeperator);
        }

        argBuilder.Append(argument);
    }

    public static void Write(StringBuilder argBuilder, string argKey, string argValue)
    {
        Write(argBuilder, argKey, argValue, argPairSeperator);
    }

    public static void Write(StringBuilder argBuilder, string argKey, string argValue, char keyValueSeperator)
    {
        if (argBuilder.Length > 0)
        {
            argBuilder.Append(argumentSeperator);
        }

        argBuilder.Append(argKey);
        argBuilder.Append(keyValueSeperator);
        argBuilder.Append(argValue);
    }
}
