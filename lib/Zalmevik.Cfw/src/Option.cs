namespace Zalmevik.Cfw
{
    /// <summary>
    /// A command-line option known to <see cref="GetOptLib"/>: its name, whether it takes an
    /// argument, and the value GetOption returns when it is found.
    /// </summary>
    public class Option
    {
        public Option(string name, Argument hasArg, int val)
        {
            Name = name;
            HasArg = hasArg;
            Val = val;
        }

        public string Name { get; private set; }

        public Argument HasArg { get; private set; }

        public int Val { get; private set; }
    }
}
