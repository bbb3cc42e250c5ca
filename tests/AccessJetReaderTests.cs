/*
 * Runs the built AccessJetReader.exe under mono as a separate process and checks only what it
 * leaves behind: its exit code, its standard output and error, and the JSON file it writes. The
 * program's classes are never called directly. Run is the single launcher both tests share. One
 * test feeds bad arguments and files and expects exit codes 2 and 1 with fixed messages. The other
 * exports gara.mdb, found beside the tests, and compares the result byte for byte.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

public class AccessJetReaderTests
{
    /// <summary>
    /// This resolves three levels above the test binary folder. The tests expect gara.mdb there and
    /// the src build folder next to it, so a change in the test output layout breaks both paths.
    /// </summary>
    static readonly string TestsFolder = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", ".."));

    // Starts the program as the README does; a null input gives no line on standard input.
    static int Run(string input, out string output, out string error, params string[] arguments)
    {
        // ArgumentList passes each path as one argument, so paths with spaces need no quoting.
        ProcessStartInfo startInfo = new ProcessStartInfo("mono");
        startInfo.ArgumentList.Add(Path.Combine(TestsFolder, "..", "src", "bin", "Debug", "net48", "AccessJetReader.exe"));
        foreach (string argument in arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }
        startInfo.UseShellExecute = false;
        startInfo.RedirectStandardInput = true;
        startInfo.RedirectStandardOutput = true;
        startInfo.RedirectStandardError = true;
        using (Process process = Process.Start(startInfo))
        {
            if (input != null)
            {
                process.StandardInput.WriteLine(input);
            }
            // Standard input is closed even when nothing was written, so any read the program
            // makes ends instead of waiting for more input.
            process.StandardInput.Close();
            output = process.StandardOutput.ReadToEnd();
            error = process.StandardError.ReadToEnd();
            process.WaitForExit();
            return process.ExitCode;
        }
    }

    [Fact]
    public void RefusesWrongUsageMissingDatabaseAndOtherFileTypes()
    {
        string output;
        string error;
        // With no arguments the program exits with 2 and writes its usage line to standard error.
        Assert.Equal(2, Run(null, out output, out error));
        Assert.Equal("Uso: AccessJetReader.exe <database.mdb> <output.json>", error.Trim());

        string folder = Directory.CreateTempSubdirectory().FullName;
        string outputPath = Path.Combine(folder, "out.json");
        // A database path that does not exist gives exit code 1, with the exception type and
        // message on standard error.
        Assert.Equal(1, Run(null, out output, out error, Path.Combine(folder, "missing.mdb"), outputPath));
        Assert.Equal("FileNotFoundException: Database non trovato.", error.Trim());

        string otherFile = Path.Combine(folder, "gara.accdb");
        File.WriteAllText(otherFile, "");
        // The file exists but is still refused with an ArgumentException, so the file being
        // present is not enough.
        Assert.Equal(1, Run(null, out output, out error, otherFile, outputPath));
        Assert.StartsWith("ArgumentException: ", error);
    }

    [Fact]
    public void ExportsRidersWithHorsesBibsAndCategories()
    {
        string outputPath = Path.Combine(Directory.CreateTempSubdirectory().FullName, "gara.json");
        string output;
        string error;
        // An empty string writes one empty line to standard input, while the error cases write
        // nothing.
        Assert.Equal(0, Run("", out output, out error, Path.Combine(TestsFolder, "gara.mdb"), outputPath));
        Assert.Equal("OK: 4 pettorali", output.Trim());
        string expected = "{\"ok\":true,\"rows\":["
            + "{\"Numero\":\"12\",\"Cognome\":\"Rossi\",\"Nome\":\"Mario\",\"Nazionalita\":\"ITA\",\"Cavallo\":\"Stella\",\"Circolo\":\"Circolo Ippico Roma\",\"Categorie\":[\"Categoria B\",\"Gran Premio\"]},"
            + "{\"Numero\":\"12a\",\"Cognome\":\"Bianchi\",\"Nome\":\"Nicolò\",\"Nazionalita\":\"\",\"Cavallo\":\"Fulmine\",\"Circolo\":\"\",\"Categorie\":[\"a tempo\"]},"
            + "{\"Numero\":\"3\",\"Cognome\":\"Rossi\",\"Nome\":\"Mario\",\"Nazionalita\":\"ITA\",\"Cavallo\":\"Zefiro\",\"Circolo\":\"Circolo Ippico Roma\",\"Categorie\":[]},"
            + "{\"Numero\":\"7\",\"Cognome\":\"Müller\",\"Nome\":\"Jürgen\",\"Nazionalita\":\"GER\",\"Cavallo\":\"Donnerwetter\",\"Circolo\":\"Reitverein Köln\",\"Categorie\":[\"a tempo\",\"Gran Premio\"]}]}";
        // Comparing bytes makes the UTF-8 accented names, key order and lack of whitespace all
        // count. Bibs come sorted as text (12, 12a, 3, 7), and Rossi appears once per horse.
        Assert.Equal(Encoding.UTF8.GetBytes(expected), File.ReadAllBytes(outputPath));
    }
}
