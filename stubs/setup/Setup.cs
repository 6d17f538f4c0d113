// Stand-in for the app's installer, which the update stand-in (data/update.json) names: it installs
// nothing, only says that it ran, on its output and in renravex-setup-ran.txt in the temporary folder.
class Setup
{
    static void Main()
    {
        string text = "Renravex installer stand-in ran at " + System.DateTime.Now.ToString("u");
        System.Console.WriteLine(text);
        System.IO.File.WriteAllText(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "renravex-setup-ran.txt"), text);
    }
}
