/*
 * Exports riders from an Access .mdb file to JSON, reading it through the Jet 4.0 OLE DB provider
 * with the password taken from the first line of standard input. A first query lists every
 * rider–horse pair ordered by TES. A second query, on its own connection opened after the first is
 * closed, maps each trimmed number to its sorted set of race categories. The two results are
 * merged on "Numero" and written as an object with "ok" and "rows" to the output path. Any failure
 * is printed to standard error instead.
 */
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

class AccessJetReader
{
    static int Main(string[] args)
    {
        if (args.Length != 2)
        {
            Console.Error.WriteLine("Uso: AccessJetReader.exe <database.mdb> <output.json>");
            // Exit code 2 means wrong usage, 1 means a runtime failure (the catch below), and 0 means
            // success.
            return 2;
        }

        string dbPath = args[0];
        string outPath = args[1];

        try
        {
            if (!File.Exists(dbPath))
            {
                throw new FileNotFoundException("Database non trovato.");
            }

            if (!dbPath.EndsWith(".mdb", StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("Il lettore Jet 4.0 supporta file .mdb (Access 2000). ");
            }

            // A closed or empty standard input gives null here, which becomes an empty password.
            string password = Console.In.ReadLine() ?? "";
            OleDbConnectionStringBuilder csb = new OleDbConnectionStringBuilder();
            csb.Provider = "Microsoft.Jet.OLEDB.4.0";
            csb.DataSource = dbPath;
            csb["Jet OLEDB:Database Password"] = password;
            // Read mode opens the database without write access.
            csb["Mode"] = "Read";

            List<Dictionary<string, string>> riders = new List<Dictionary<string, string>>();
            using (OleDbConnection connection = new OleDbConnection(csb.ConnectionString))
            {
                connection.Open();
                // The inner join yields one row per horse, so a rider with two horses appears
                // twice and a rider with none is left out.
                using (OleDbCommand cmd = new OleDbCommand("SELECT Cavalli.TES AS Numero, Cavalieri.COG AS Cognome, Cavalieri.NOM AS Nome, Cavalieri.NAZ AS Nazionalita, Cavalli.NOM AS Cavallo, Cavalieri.nso AS Circolo FROM Cavalieri INNER JOIN Cavalli ON Cavalieri.IDP = Cavalli.IDP ORDER BY Cavalli.TES", connection))
                using (OleDbDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        Dictionary<string, string> rider = new Dictionary<string, string>();
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            // Keys are the column aliases from the SELECT, so renaming an alias
                            // renames the JSON field, and the category lookup below depends on "Numero".
                            // Nulls become empty strings so every row has the same fields.
                            rider[reader.GetName(i)] = reader.IsDBNull(i) ? "" : Convert.ToString(reader.GetValue(i));
                        }
                        riders.Add(rider);
                    }
                }
            }

            // Numbers match case-insensitively. Each set also ignores case, so "A" and "a" from
            // two entries keep only the first one added.
            Dictionary<string, SortedSet<string>> categoriesByNumber = new Dictionary<string, SortedSet<string>>(StringComparer.OrdinalIgnoreCase);
            using (OleDbConnection connection = new OleDbConnection(csb.ConnectionString))
            {
                connection.Open();
                using (OleDbCommand cmd = new OleDbCommand("SELECT Iscrizioni.TES AS Numero, Gare.IGA AS Categoria FROM Iscrizioni INNER JOIN Gare ON Iscrizioni.IDG = Gare.IDG", connection))
                using (OleDbDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        string number = reader.IsDBNull(0) ? "" : Convert.ToString(reader.GetValue(0)).Trim();
                        string category = reader.IsDBNull(1) ? "" : Convert.ToString(reader.GetValue(1)).Trim();
                        // Entries with a blank number or category, after trimming, add nothing to
                        // the map.
                        if (number.Length == 0 || category.Length == 0)
                        {
                            continue;
                        }
                        SortedSet<string> categories;
                        if (!categoriesByNumber.TryGetValue(number, out categories))
                        {
                            categories = new SortedSet<string>(StringComparer.CurrentCultureIgnoreCase);
                            categoriesByNumber[number] = categories;
                        }
                        categories.Add(category);
                    }
                }
            }

            // The values are retyped to object so that "Categorie" can hold a string array next to
            // the text fields.
            List<Dictionary<string, object>> serializableRiders = new List<Dictionary<string, object>>();
            foreach (Dictionary<string, string> rider in riders)
            {
                Dictionary<string, object> serializableRider = new Dictionary<string, object>();
                foreach (KeyValuePair<string, string> pair in rider)
                {
                    serializableRider[pair.Key] = pair.Value;
                }
                SortedSet<string> categories;
                // "Numero" is never null here because nulls were stored as "". It is trimmed so
                // that " 12 " finds the key "12". A number with no entries gets an empty array
                // rather than a missing field.
                serializableRider["Categorie"] = categoriesByNumber.TryGetValue((rider["Numero"] ?? "").Trim(), out categories) ? categories.ToArray() : new string[0];
                serializableRiders.Add(serializableRider);
            }

            Dictionary<string, object> result = new Dictionary<string, object>();
            result["ok"] = true;
            result["rows"] = serializableRiders;
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            // Without this, output longer than the serializer's default limit would throw instead
            // of being written.
            serializer.MaxJsonLength = Int32.MaxValue;
            string json = serializer.Serialize(result);
            // UTF-8 is written without a byte order mark.
            File.WriteAllText(outPath, json, new UTF8Encoding(false));
            // The count is of rider–horse rows, not of distinct riders.
            Console.WriteLine("OK: " + riders.Count + " pettorali");
            return 0;
        }
        catch (Exception exception)
        {
            // Only the exception type name and message are printed, not the stack trace.
            Console.Error.WriteLine(exception.GetType().Name + ": " + exception.Message);
            return 1;
        }
    }
}
