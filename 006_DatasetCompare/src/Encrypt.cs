/*
 * Builds the machine's fully qualified host name, reads one value from a SQL query, stores an
 * attribute value through a stored procedure, and encrypts or decrypts strings with Triple DES.
 * The cipher methods pair with the hex helpers: SimpleTripleDes returns the ciphertext as
 * uppercase hex, and SimpleTripleDesDecrypt turns that hex back into bytes before decrypting with
 * the same key, IV, CBC mode and zero padding. Database errors are written through WriteToLog
 * instead of being rethrown.
 */
using System;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.Net.NetworkInformation;
using System.Net;
using System.Security.Cryptography;

using Microsoft.AnalysisServices;
using Microsoft.AnalysisServices.AdomdClient;

namespace DatasetCompare
{
    class Encrypt
    {
        public string GetHostName()
        {
            string domainName = IPGlobalProperties.GetIPGlobalProperties().DomainName;
            string hostName = Dns.GetHostName();
            string qh = "";
            // The domain is appended only when the host name does not already contain it, so
            // "srv1" with "corp.local" gives "srv1.corp.local". An empty domain name is contained
            // in every string, so then the bare host name is returned.
            if (!hostName.Contains(domainName))
            {
                qh = hostName + "." + domainName;
            }
            else
            {
                qh = hostName;
            }
            return qh;
        }
        public string getValFromObjects(string query, SqlConnection cn2)
        {
            DataSet ds = null;
            SqlDataAdapter da = null;
            string retVal = "";

            try
            {
                ds = new DataSet("Objects");
                ds.Tables.Clear();
                da = new SqlDataAdapter(query, cn2);
                da.TableMappings.Clear();
                da.Fill(ds);

                retVal = "";
                // Only the first column of the first row of the first result table is returned. No
                // table or no rows gives "".
                if (ds.Tables.Count > 0)
                {
                    if (ds.Tables[0].Rows.Count > 0)
                    {
                        retVal = ds.Tables[0].Rows[0][0].ToString();
                    }
                }

                return retVal;
            }
            catch (Exception ex)
            {
                WriteToLog wtl = new WriteToLog();
                // After logging the query and connection with the message, the method returns "",
                // the same value as an empty result.
                wtl.AddRowToLog("QG_Executer", "OnError", "Retrive Value", ex.Message + query + cn2, -1, 3);
                return "";
            }
        }
        public void SaveObjectAttributeValueToRepository(int ObjectKey, string AttribueName, string RepositoryConnectionString, string val)
        {
            SqlConnection conn = new SqlConnection(RepositoryConnectionString);

            try
            {
                // Arguments are passed to the stored procedure by position.
                string sqlQuery = "exec [SP_App_SetObject_Attribute]  @ObjectKey, @AttributeName, @Value";
                SqlCommand cmd = new SqlCommand(sqlQuery, conn);
                cmd.Parameters.AddWithValue("@ObjectKey", ObjectKey);
                cmd.Parameters.AddWithValue("@AttributeName", AttribueName);
                cmd.Parameters.AddWithValue("@Value", val);
                conn.Open();
                cmd.ExecuteNonQuery();
            }
            catch (SqlException SQLexception)
            {
                WriteToLog wtl = new WriteToLog();
                wtl.AddRowToLog("QG_Executer", "OnError", "SaveObjectAttributeToRepository", SQLexception.Message, -1);
            }
            finally
            {
                // The connection is closed whether or not the command succeeded. Exceptions other
                // than SqlException still propagate after this runs.
                conn.Close();
            }
        }

        public string SimpleTripleDes(string Data)
        {
            byte[] keyArray;
            byte[] ivIv = System.Text.Encoding.ASCII.GetBytes("IV__HERE");

            String Key = "REPLACE_WITH_24_BYTE_KEY";
            keyArray = Encoding.ASCII.GetBytes(Key);

            // Characters outside ASCII are encoded as '?' before encryption.
            byte[] toEncryptArray = Encoding.ASCII.GetBytes(Data);

            byte[] cipherBytes = new byte[0];

            TripleDES cipher = TripleDES.Create();

            cipher.IV = ivIv;
            cipher.Key = keyArray;
            cipher.Mode = CipherMode.CBC;
            // Zero padding fills the last 8-byte block with zeros, so a 5-character input gives 8
            // bytes of ciphertext, which is 16 hex characters.
            cipher.Padding = PaddingMode.Zeros;

            var encryptor = cipher.CreateEncryptor();
            cipherBytes = encryptor.TransformFinalBlock(
                                        toEncryptArray, 0, toEncryptArray.Length);
            return ByteArrayToString(cipherBytes);
        }
        public string SimpleTripleDesDecrypt(string Data)
        {
            try
            {
                byte[] keyArray;
                byte[] ivIv = Encoding.ASCII.GetBytes("IV__HERE");

                String Key = "REPLACE_WITH_24_BYTE_KEY";
                keyArray = Encoding.ASCII.GetBytes(Key);

                // The input must be hex as produced by ByteArrayToString.
                byte[] toEncryptArray = StringToByteArray(Data);

                byte[] cipherBytes = new byte[0];

                TripleDES cipher = TripleDES.Create();

                cipher.IV = ivIv;
                cipher.Key = keyArray;
                cipher.Mode = CipherMode.CBC;
                cipher.Padding = PaddingMode.Zeros;

                var decryptor = cipher.CreateDecryptor();

                cipherBytes = decryptor.TransformFinalBlock(
                                        toEncryptArray, 0, toEncryptArray.Length);
                // Zero padding is not stripped on decryption, so trailing '\0' characters from the
                // last block stay in the returned string.
                return Encoding.ASCII.GetString(cipherBytes);
            }
            catch (Exception)
            {
            }
            // Any failure, such as invalid hex or ciphertext that is not a whole number of blocks,
            // returns "".
            return "";
        }

        public static string ByteArrayToString(byte[] ba)
        {
            string hex = BitConverter.ToString(ba);
            // BitConverter produces text like "0A-FF", and removing the dashes gives "0AFF".
            return hex.Replace("-", "");
        }
        public static byte[] StringToByteArray(string hex)
        {
            int NumberChars = hex.Length;
            // Each pair of hex characters becomes one byte, so "0AFF" gives {0x0A, 0xFF}.
            byte[] bytes = new byte[NumberChars / 2];
            for (int i = 0; i < NumberChars; i += 2)
                bytes[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);
            return bytes;
        }
    }
}
