/*
 * Reads the progress-report CSV from the program folder and stores every word n-gram of up to six
 * words against the lead that the text belongs to. Rows whose first field parses as an integer
 * start a new lead; other rows continue the last one. Each line is split into sentences and then
 * into words. For each n-gram, the ngrams table is looked up or added to, and a leads_ngrams row
 * records the lead, n-gram id and start position. Every database call opens its own connection
 * through the helpers below.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;

namespace nGramer
{
    class Program
    {
        /// <summary>
        /// Shared by both database helpers.
        /// </summary>
        static string connectionString = "Data Source=.\\Prod1;Initial Catalog=GCrawlerProduction;user=sa;password=<password>";
        static void Main(string[] args)
        {
            // The j loop stops below this value, so n-grams are 1 to 6 words long.
            int MAXLENGTH = 7;
            string[] _lines;
            _lines = System.IO.File.ReadAllLines(AppDomain.CurrentDomain.BaseDirectory + @"progress_reports_2012.csv");
            // Kept across lines so that continuation rows are attributed to the most recent lead.
            string curId = "";
            foreach (string line in _lines)
            {
                string[] fields = line.Split(',');
                string idField = fields[0].Trim('"');
                int id = 0;
                string text = "";
                if (int.TryParse(idField, out id))
                {
                    curId = idField;
                    // For the line "42","Called client", this removes "42", and then the outer
                    // quotes, leaving Called client.
                    text = line.Replace("\"" + curId + "\",", "").Trim('"').Replace("\\","");
                }
                else
                {
                    text = line.Trim('"').Replace("\\", "");
                }


                string[] sentences = text.Split(new string[] {",","\r\n",".", }, StringSplitOptions.RemoveEmptyEntries);

                foreach (string s in sentences)
                {
                    Console.WriteLine(s);
                    if (curId == "") continue; // text before the first lead (a header) has no lead to store under
                    string[] words = s.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                    for (int i = 0; i < words.Length; i+=1)
                    { 
                    
                        
                        // The condition keeps i+j at or below the word count, so an n-gram never
                        // runs past the sentence end. For 3 words and i=1, only j=1 and j=2 run.
                        for (int j = 1; j < MAXLENGTH && j+i < (words.Length + 1); j += 1)
                        {
                            string ngram="";
                        

                            for (int k = i; k <i+j && k < words.Length; k++)
                            {
                                ngram+=" "+ words[k];
                            }

                            ngram = ngram.Trim();

                            string sql = "select id from ngrams where ngram=@ngram";
                            DataTable table = GetDataTable(sql, new System.Data.SqlClient.SqlParameter("@ngram", ngram));
                            // In both branches the table's first cell ends up holding the n-gram
                            // id: the existing row's id, or the identity returned by the insert
                            // batch.
                            if (table.Rows.Count==0)
                            {

                                sql = "insert into ngrams (ngram,length) values(@ngram," + j + ");select @@identity as id";
                                table = GetDataTable(sql, new System.Data.SqlClient.SqlParameter("@ngram", ngram));
                            }

                            // The position is the word index within the current sentence, not
                            // within the whole report.
                            sql = "insert into leads_ngrams(leadid,ngramid,position) values(" + curId + "," + table.Rows[0][0].ToString() + "," + i + ")";
                            ExecuteSQL(sql);


                        }

                    }

                }
            }


        }


        static void ExecuteSQL(string sql)
        {
            using (System.Data.SqlClient.SqlConnection conn = new System.Data.SqlClient.SqlConnection(connectionString))
            {
                using (System.Data.SqlClient.SqlCommand command = new System.Data.SqlClient.SqlCommand(sql, conn))
                {
                    conn.Open();
                    command.ExecuteNonQuery();
                }
            }

        }

        /// <summary>
        /// Convenience overload for queries that take no parameters.
        /// </summary>
        public static DataTable GetDataTable(string sql)
        {
            return GetDataTable(sql, new System.Data.SqlClient.SqlParameter[0]);
        }

        /// <summary>
        /// Loads every result row into a DataTable before the connection is disposed, so callers
        /// can read the rows after it closes.
        /// </summary>
        static DataTable GetDataTable(string sql, params System.Data.SqlClient.SqlParameter[] parameters)
        {
            using (System.Data.SqlClient.SqlConnection conn = new System.Data.SqlClient.SqlConnection(connectionString))
            {
                using (System.Data.SqlClient.SqlCommand command = new System.Data.SqlClient.SqlCommand(sql, conn))
                {
                    command.Parameters.AddRange(parameters);

                    conn.Open();
                    using (System.Data.SqlClient.SqlDataReader reader = command.ExecuteReader())
                    {

                        DataTable t = new DataTable();
                        t.Load(reader);
                        conn.Close();
                        return t;


                    }

                }
            }
        }

    }
}
