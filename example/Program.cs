// Does the host program's part: creates one DaldaLioHandler and, for each line of standard input
// of the form Method|arg|arg..., calls the public method of that name that takes that many
// parameters and prints its result. A byte[] argument is read from the file it names, a byte[]
// result is printed as its length, and a ref string is printed back after the call.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using DaldaLio;

class Program
{
    static void Main()
    {
        DaldaLioHandler handler = new DaldaLioHandler();
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            string[] fields = line.Split('|');
            MethodInfo method = typeof(DaldaLioHandler).GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static)
                .FirstOrDefault(m => m.Name == fields[0] && m.GetParameters().Length == fields.Length - 1);
            if (method == null)
            {
                Console.WriteLine("No method " + fields[0] + " with " + (fields.Length - 1) + " parameters.");
                continue;
            }
            ParameterInfo[] parameters = method.GetParameters();
            try
            {
                object[] values = parameters.Select((p, i) => Parse(p.ParameterType, fields[i + 1])).ToArray();
                object result = method.Invoke(handler, values);
                Console.WriteLine(result == null ? "null" : result is byte[] bytes ? bytes.Length.ToString() : result.ToString());
                for (int i = 0; i < parameters.Length; i++)
                    if (parameters[i].ParameterType.IsByRef)
                        Console.WriteLine(values[i]);
            }
            catch (Exception e)
            {
                Console.WriteLine("Error: " + (e.InnerException ?? e).Message);
            }
        }
    }

    static object Parse(Type type, string text)
    {
        Type plain = type.IsByRef ? type.GetElementType() : type;
        if (plain == typeof(bool))
            return bool.Parse(text);
        if (plain == typeof(int))
            return int.Parse(text);
        if (plain == typeof(byte[]))
            return File.ReadAllBytes(text);
        return text;
    }
}
