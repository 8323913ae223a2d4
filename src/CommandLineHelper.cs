/*
 * Parses command-line arguments into named values and dispatches to one registered handler chosen
 * by the "function" argument. Arguments is built once from the raw args and then passed whole to
 * the handler, which reads its own values through GetParameter. Execute returns 0 only after a
 * handler has run. A missing, unknown or ambiguous function name prints the usage text, and any
 * exception is printed; both return 1. The console colour is reset before every return from
 * Execute.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SOLTENOR.ZENRIFEN.Console
{
    /// <summary>
    /// Handler signature for a dispatched function; it receives the whole parsed argument set, not
    /// just its own values.
    /// </summary>
    public delegate void DoFunctionHandler(Arguments args);

    /// <summary>
    /// Holds parameter names and values, all parsed once in the constructor; names match regardless
    /// of case because StringDictionary keys are case-insensitive.
    /// </summary>
    public class Arguments
    {
        // Variables
        StringDictionary Parameters;

        // Constructor
        public Arguments(string[] args)
        {
            Parameters = new StringDictionary();
            // Splits on a leading "-", "--" or "/" and on the first "=" or ":" after that name, so
            // "/p:a:b" gives the value "a:b" and a bare value such as "C:\x" stays whole.
            Regex Spliter = new Regex(@"^-{1,2}|^/|(?<=^(?:-{1,2}|/)[^=:]*)[=:]",
                RegexOptions.IgnoreCase | RegexOptions.Compiled);

            // Strips one optional leading and one optional trailing quote of either kind, not
            // necessarily matching, so "abc" and 'abc' both become abc.
            Regex Remover = new Regex(@"^['""]?(.*?)['""]?$",
                RegexOptions.IgnoreCase | RegexOptions.Compiled);

            // Name of the last parameter seen that has not yet received a value; this state
            // carries from one token to the next.
            string Parameter = null;
            string[] Parts;

            // Valid parameters forms:
            // {-,/,--}param{ ,=,:}((",')value(",'))
            // Examples: 
            // -param1 value1 --param2 /param3:"Test-:-work" 
            //   /param4=happy -param5 '--=nice=--'
            if (args == null)
                throw new ArgumentException("Parameter cannot be null", "args");

            foreach (string Txt in args)
            {
                // Look for new parameters (-,/ or --) and a
                // possible enclosed value (=,:)
                Parts = Spliter.Split(Txt, 3);

                switch (Parts.Length)
                {
                        // Found a value (for the last parameter 
                        // found (space separator))
                    case 1:
                        if (Parameter != null)
                        {
                            // The first value given for a name wins; a repeated name keeps its
                            // earlier value and this one is dropped.
                            if (!Parameters.ContainsKey(Parameter))
                            {
                                Parts[0] =
                                    Remover.Replace(Parts[0], "$1");
                                Parameters.Add(Parameter, Parts[0]);
                            }
                            // Clearing the waiting name means a further bare token is ignored, so
                            // "-a x y" stores a=x and drops y.
                            Parameter = null;
                        }
                        // else Error: no parameter waiting for a value 
                        // (skipped) 
                        break;
                    // Found just a parameter 
                    case 2:
                        // The last parameter is still waiting. With no value, set it to true. 
                        if (Parameter != null)
                        {
                            // A name followed directly by another name is treated as a flag and
                            // stored as the string "true".
                            if (!Parameters.ContainsKey(Parameter))
                                Parameters.Add(Parameter, "true");
                        }
                        Parameter = Parts[1];
                        break;
                    // Parameter with enclosed value 
                    case 3:
                        // The last parameter is still 
                        // waiting. With no value, set it to true. 
                        if (Parameter != null)
                        {
                            if (!Parameters.ContainsKey(Parameter))
                                Parameters.Add(Parameter, "true");
                        }
                        Parameter = Parts[1];
                        // Remove possible enclosing characters (",') 
                        if (!Parameters.ContainsKey(Parameter))
                        {
                            Parts[2] = Remover.Replace(Parts[2], "$1");
                            Parameters.Add(Parameter, Parts[2]);
                        }

                        // The value came enclosed, so nothing waits for the next token: "/a:b c"
                        // stores a=b and drops c.
                        Parameter = null;
                        break;
                }
            }
            // In case a parameter is still waiting
            if (Parameter != null)
            {
                // A name given as the last token is likewise stored as "true".
                if (!Parameters.ContainsKey(Parameter))
                    Parameters.Add(Parameter, "true");
            }
        }

        // Retrieve a parameter value if it exists 
        public string this[string param]
        {
            get
            {
                // Returns null for a name that was never given; Execute and GetParameter rely on
                // this to detect absent parameters.
                return Parameters[param];
            }
        }
    }

    public struct FunctionMap
    {
        public string FunctionName { get; set; }
        public DoFunctionHandler Function { get; set; }
    }

    public static class CommandLineHelper
    {
        public static int Execute(String toolName, String[] args, FunctionMap[] functionMap)
        {
            try
            {
                Arguments arguments = new Arguments(args);

                if (arguments["function"] != null)
                {
                    // Names are upper-cased on both sides, so "/function:compilehandlebartemplate"
                    // selects CompileHandlebarTemplate.
                    var foundMaps = functionMap.Where(a => a.FunctionName.ToUpper() == arguments["function"].ToUpper()).ToArray();

                    // Exactly one match is required; zero or several matches fall through to the
                    // usage text and exit code 1.
                    if (foundMaps.Length == 1)
                    {
                        foundMaps[0].Function(arguments);
                        System.Console.ResetColor();
                        return 0;
                    }
                }

                System.Console.ResetColor();
                DoDisplayUsage(toolName, functionMap);

                return 1; 
            }
            catch (System.Reflection.ReflectionTypeLoadException refEx)
            {
                // A type load failure carries its inner loader exceptions separately, so each is
                // printed after the main exception.
                System.Console.ResetColor();
                System.Console.WriteLine("Type Loader exceptions: ");
                System.Console.WriteLine(refEx.ToString());
                foreach (var loaderException in refEx.LoaderExceptions)
                {
                    System.Console.WriteLine(loaderException);
                }
                return 1;
            }
            catch (Exception ex)
            {
                System.Console.ResetColor();
                System.Console.WriteLine(ex.ToString());
                return 1;
            }
        }

        /// <summary>
        /// Reads a required parameter: an absent or empty value prints a prompt, sets output to
        /// empty and returns false so the caller can stop.
        /// </summary>
        public static bool GetParameter(Arguments args, String parameter, ref String output)
        {
            if (String.IsNullOrEmpty(args[parameter]))
            {
                System.Console.WriteLine(String.Format(@"Please supply the {0} on the command line.{1}", parameter, Environment.NewLine));
                output = String.Empty;
                return false;
            }
            else
            {
                output = args[parameter];
                return true;
            }
        }

        /// <summary>
        /// Same as above, but when required is false an absent value prints nothing; the result is
        /// still false with an empty output, so false means "not given" rather than an error.
        /// </summary>
        public static bool GetParameter(Arguments args, String parameter, ref String output, Boolean required)
        {
            if (String.IsNullOrEmpty(args[parameter]))
            {
                if (required)
                {
                    System.Console.WriteLine(String.Format(@"Please supply the {0} on the command line.{1}", parameter, Environment.NewLine));
                    output = String.Empty;
                    return false;
                }
                else
                {
                    output = String.Empty;
                    return false;
                }
            }
            else
            {
                output = args[parameter];
                return true;
            }
        }

        /// <summary>
        /// Lists handler names in sorted order, joined by "|", with each later name on its own line
        /// indented by two tabs; names B and A give "A|", then a newline and "\t\tB".
        /// </summary>
        private static void DoDisplayUsage(String toolName, IEnumerable<FunctionMap> functionMap)
        {
            StringBuilder mapNames = new StringBuilder();
            var names = functionMap.OrderBy(a => a.FunctionName).ToArray();
            for (int index = 0; index < names.Length; index++)
            {
                mapNames.Append(names[index].FunctionName);
                if (index < names.Length - 1)
                {
                    mapNames.Append("|");
                    mapNames.Append(Environment.NewLine);
                    mapNames.Append(String.Format(@"{0}{0}", "\t"));
                }
            }

            // {0} is a newline, {1} a tab, {2} the joined names and {3} the tool name.
            System.Console.WriteLine(@"{0}{3} {0}{1}/function:{0}{1}{1}[{2}] [Options]{0}", Environment.NewLine, "\t", mapNames.ToString(), toolName);
        }
    }
}
