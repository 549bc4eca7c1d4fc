/*
 * The example host's console: it loads the plug-in, builds a world and reads typed commands.
 */
using System;
using System.IO;
using System.Linq;
using ExampleHost;

// The first argument, when given, is the config folder; otherwise BepInEx/config under the current
// directory is used. LoadPlugin returns at once if a plug-in is already loaded, so only the first
// config path takes effect in a process.
string configPath = args.Length > 0 ? args[0] : Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
HostWorld.LoadPlugin(configPath);
using HostWorld world = new HostWorld("Tester", 42);
Console.WriteLine("Config in " + configPath + ". Type help for commands.");
// NewOutput returns everything not yet shown, so this first call prints the lines logged while the
// plug-in loaded and the world was built.
Print();

string? line;
// The loop ends when input runs out, as ReadLine then returns null, or on quit; either way the
// using declaration disposes the world.
while ((line = Console.ReadLine()) != null)
{
    // Runs of spaces count as one, so typed text loses extra spaces: "type f a  b" puts "a b" into
    // field f.
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0)
    {
        continue;
    }
    try
    {
        switch (words[0])
        {
            case "help":
                Console.WriteLine(string.Join(Environment.NewLine,
                    "add <player|chest1|chest2|chest3> <item> [count] [x y]   items: any name; sword, bread, arrow are special",
                    "open [chest]        open the inventory screen, with chest 1-3 or alone",
                    "close               hide the inventory screen",
                    "click <name>        click a named button or toggle, e.g. SonicChestFilters_PlayerFilterButton",
                    "type <name> <text>  select a named input field and type into it",
                    "focus <name>        select a named input field",
                    "leave               drop focus, which ends an edit",
                    "pick <name> <n>     choose entry n of a named dropdown",
                    "pin <x> <y>         click the pin marker of a backpack slot",
                    "run <command>       run a console command, e.g. sortplayer or scf_inputtest",
                    "print               show both grids",
                    "quit"));
                break;
            case "add":
                // The count needs a fourth word and the slot needs both x and y: "add chest1 arrow
                // 20 3 0" puts 20 arrows at (3,0), while an x without a y is ignored.
                int count = words.Length > 3 ? int.Parse(words[3]) : 1;
                Vector2i? slot = words.Length > 5 ? new Vector2i(int.Parse(words[4]), int.Parse(words[5])) : null;
                world.AddItem(words[1], words[2], count, slot);
                break;
            case "open":
                // Without a number the screen opens alone; a chest number outside 1 to 3 makes the
                // list indexer throw, which the catch below reports.
                world.Open(words.Length > 1 ? int.Parse(words[1]) : 0);
                break;
            case "close":
                world.Close();
                break;
            case "click":
                world.Click(words[1]);
                break;
            case "type":
                world.Type(words[1], string.Join(' ', words.Skip(2)));
                break;
            case "focus":
                world.Focus(words[1]);
                break;
            case "leave":
                world.Leave();
                break;
            case "pick":
                world.Pick(words[1], int.Parse(words[2]));
                break;
            case "pin":
                world.ClickPin(int.Parse(words[1]), int.Parse(words[2]));
                break;
            case "run":
                world.Run(string.Join(' ', words.Skip(1)));
                break;
            case "print":
                Console.Write(world.Describe());
                break;
            case "quit":
                return;
            default:
                Console.WriteLine("Unknown command; type help.");
                break;
        }
    }
    catch (Exception e) when (e is ArgumentException || e is FormatException || e is IndexOutOfRangeException || e is InvalidOperationException)
    {
        // A missing word shows up as IndexOutOfRangeException and a non-numeric count or slot as
        // FormatException; only these four kinds are reported and the loop goes on.
        Console.WriteLine(e.Message);
    }
    // Runs after every command, failed ones included, so the log and console lines each action
    // causes appear right under it.
    Print();
}

// A local function reading the world declared above; each call prints only output not shown
// before.
void Print()
{
    foreach (string output in world.NewOutput())
    {
        Console.WriteLine(output);
    }
}
