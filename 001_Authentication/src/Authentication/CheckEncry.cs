/*
 * Reads an encrypted license key from the objectattributes table, decrypts it and checks it
 * against this machine and today's date, returning "true" or a "false" code. The key text minus
 * its first character is hex-decoded, Triple DES decrypted, and cut into Hostname, ToDate,
 * MaxUsers and FromDate fields by label and end-marker pairs. The hostname is then compared with
 * the FQDN from GetHostName, and the dates with the local clock. Each failing check overwrites the
 * result, so the last failure decides the code. The same class also provides the matching
 * encryption, hex helpers and a stored-procedure attribute write, and reports errors through
 * WriteToLog.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using System.Data.SqlClient;
using DatasetCompare;
using System.Net.NetworkInformation;
using System.Net;
using System.Data;
using System.IO;

namespace Authentication
{
    public class CheckEncry
    {
        public string runtest(SqlConnection cn)
        {
            // check the license key exists
            // make sure hostname matches
            // make sure license is not expired
            string Ret = "true";

            // getValFromObjects returns "" both when no row matches and when the query fails, so
            // either case ends as "false50".
            string cer = getValFromObjects("select ObjectAttrValue from objectattributes where objectattrname = 'LicenseKey'", cn);

            // does a license key exist
            if (cer.Length == 0)
                Ret = "false50";
            else
            {
                // decrypt the license key
                string decrypt = SimpleTripleDesDecrypt(cer.Substring(1));

                // The fields start empty and stay empty if extraction fails, which makes the date
                // checks below skip themselves through their != "" guards.
                string HostnameKey = "";
                string ToDate = "";
                string MaxUsers = "";
                string FromDate = "";

                // make sure that hostname, max users, from date are in the certificat
                if (decrypt == "" || decrypt.IndexOf("Hostname=") == -1 || decrypt.IndexOf("MaxUsers=") == -1 || decrypt.IndexOf("FromDate=") == -1)
                {
                    // SimpleTripleDesDecrypt returns "" on any failure, such as bad hex or a wrong
                    // key, so those cases land here too; ToDate is not required at this point.
                    Ret = "false0";
                }
                else
                {
                    // extract the license key data
                    try
                    {
                        // Each field runs from the start of its label to the start of its end
                        // marker, and then the label is removed. For example,
                        // "Hostname=srv1.corp.localHostnameEnd" gives "srv1.corp.local". A missing
                        // end marker gives a negative length, and a missing "ToDate=" gives a
                        // negative start index; both throw into the catch. Note that the MaxUsers
                        // end marker is spelled "MaxUserEnd".
                        HostnameKey = decrypt.Substring(decrypt.IndexOf("Hostname="), decrypt.IndexOf("HostnameEnd") - decrypt.IndexOf("Hostname=")).Replace("Hostname=", "");
                        ToDate = decrypt.Substring(decrypt.IndexOf("ToDate="), decrypt.IndexOf("ToDateEnd") - decrypt.IndexOf("ToDate=")).Replace("ToDate=", "");
                        MaxUsers = decrypt.Substring(decrypt.IndexOf("MaxUsers="), decrypt.IndexOf("MaxUserEnd") - decrypt.IndexOf("MaxUsers=")).Replace("MaxUsers=", "");
                        FromDate = decrypt.Substring(decrypt.IndexOf("FromDate="), decrypt.IndexOf("FromDateEnd") - decrypt.IndexOf("FromDate=")).Replace("FromDate=", "");
                    }
                    catch (Exception Ex)
                    {
                        // Fields assigned before the throw keep their values. If ToDate throws,
                        // HostnameKey stays set while MaxUsers and FromDate remain empty.
                        Ret = "false1";
                    }
                }

                //check Hostname
                string hostname = GetHostName();
                // String != is an ordinal, case-sensitive comparison, so "SRV1.corp.local" does
                // not match "srv1.corp.local".
                if (HostnameKey.ToString() != hostname.ToString())
                {
                    Ret = "false2";
                }

                //check FromDate
                if (FromDate != "")
                {
                    try
                    {
                        DateTime now = DateTime.Now;
                        DateTime fromDateValue = new DateTime();
                        // The value must be a four-digit year, a two-digit month and a two-digit
                        // day separated by hyphens. A null provider means the current culture, and
                        // the result is midnight at the start of that day.
                        fromDateValue = DateTime.ParseExact(FromDate, "yyyy-MM-dd", null);
                        // Because the parsed value is midnight, a FromDate equal to today's date
                        // passes.
                        if (fromDateValue > now)
                        {
                            // A start date still in the future gives "false3".
                            Ret = "false3";
                        }
                    }
                    catch (Exception Ex)
                    {
                        // An unparseable FromDate gives "false4".
                        Ret = "false4";
                    }
                }

                if (ToDate != "")
                {
                    try
                    {
                        DateTime now = DateTime.Now;
                        DateTime toDateValue = new DateTime();
                        toDateValue = DateTime.ParseExact(ToDate, "yyyy-MM-dd", null);
                        // ToDate is also midnight, so the check fails from the first moment of
                        // that day onward. The license therefore stays valid through the day
                        // before ToDate.
                        if (toDateValue < now)
                        {
                            Ret = "false5";
                        }
                    }
                    catch (Exception Ex)
                    {
                        // An unparseable ToDate gives "false6".
                        Ret = "false6";
                    }
                }
            }
            return Ret;
        }

        /// <summary>
        /// Builds the machine's fully qualified name from the host name and the IP domain name. For
        /// example, "srv1" and "corp.local" give "srv1.corp.local". Contains is a substring test,
        /// and an empty domain name always counts as contained, so the bare host name comes back in
        /// that case.
        /// </summary>
        public string GetHostName()
        {
            string dn = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().DomainName;
            string hn = Dns.GetHostName();

            string fqdn = "";
            if (!hn.Contains(dn))
                fqdn = hn + "." + dn;
            else
                fqdn = hn;
            return fqdn;
        }

        /// <summary>
        /// Returns the first column of the first row as text, or "" when there is no table or row;
        /// a DBNull cell also prints as "". On any exception it logs at level 3 and returns "".
        /// </summary>
        public string getValFromObjects(string query, SqlConnection cn2)
        {
            DataSet retSet;
            SqlDataAdapter retAdapter;
            try
            {
                retSet = new DataSet("Objects");
                retSet.Tables.Clear();
                retAdapter = new SqlDataAdapter(query, cn2);
                retAdapter.TableMappings.Clear();
                retAdapter.Fill(retSet);

                string returnString = "";
                if (retSet.Tables.Count > 0)
                    if (retSet.Tables[0].Rows.Count > 0)
                        returnString = retSet.Tables[0].Rows[0][0].ToString();
                return returnString;
            }
            catch (Exception e)
            {
                WriteToLog writer = new WriteToLog();
                writer.AddRowToLog("QG_Executer", "OnError", "Retrive Value", e.Message + query + cn2, -1, 3);
                return "";
            }
        }

        public void SaveObjectAttributeValueToRepository(int ObjectKey, string AttribueName, string RepositoryConnectionString, string val)
        {
            SqlConnection RepositoryConn = new SqlConnection(RepositoryConnectionString);
            try
            {
                string QS = "exec [SP_App_SetObject_Attribute]  @ObjectKey, @AttribueName, @Val";
                SqlCommand QC = new SqlCommand(QS, RepositoryConn);
                QC.Parameters.AddWithValue("@ObjectKey", ObjectKey);
                QC.Parameters.AddWithValue("@AttribueName", (object)AttribueName ?? DBNull.Value);
                QC.Parameters.Add("@Val", SqlDbType.NVarChar, -1).Value = (object)val ?? DBNull.Value;
                RepositoryConn.Open();
                QC.ExecuteNonQuery();
            }
            catch (SqlException Ex)
            {
                WriteToLog writer = new WriteToLog();
                writer.AddRowToLog("QG_Executer", "OnError", "SaveObjectAttributeToRepository", Ex.Message, -1);

            }
            finally
            {
                RepositoryConn.Close();
            }
        }


        /// <summary>
        /// Encrypts the ASCII bytes of Data, with non-ASCII characters becoming '?', using Triple
        /// DES in CBC mode. The key must be 16 or 24 bytes and the IV 8 bytes. Zero padding rounds
        /// the input up to a multiple of 8 bytes, so a 10-character input gives 16 bytes, or 32 hex
        /// characters.
        /// </summary>
        public string SimpleTripleDes(string Data)
        {
            byte[] keyArray = System.Text.ASCIIEncoding.ASCII.GetBytes("REPLACE_WITH_24CHAR_KEY!");
            byte[] ivArray = System.Text.ASCIIEncoding.ASCII.GetBytes("IV_HERE!");

            byte[] toEncrypt = System.Text.ASCIIEncoding.ASCII.GetBytes(Data);
            byte[] retByteArray = new byte[0];
            TripleDES des = TripleDES.Create();
            des.IV = ivArray;
            des.Key = keyArray;
            des.Mode = CipherMode.CBC;
            des.Padding = PaddingMode.Zeros;
            ICryptoTransform desdencrypt = des.CreateEncryptor();
            //Encrypt
            retByteArray = (desdencrypt.TransformFinalBlock(toEncrypt, 0, toEncrypt.Length));
            return ByteArrayToString(retByteArray);
        }

        /// <summary>
        /// Reverses SimpleTripleDes with the same key, IV, mode and padding. Zero padding is not
        /// stripped, so the text can end in '\0' characters; these do not disturb the marker
        /// searches in runtest. Any exception yields "".
        /// </summary>
        public string SimpleTripleDesDecrypt(string Data)
        {
            try
            {
                byte[] keyArray = System.Text.ASCIIEncoding.ASCII.GetBytes("REPLACE_WITH_24CHAR_KEY!");
                byte[] ivArray = System.Text.ASCIIEncoding.ASCII.GetBytes("IV_HERE!");

                byte[] toEncrypt = StringToByteArray(Data);
                byte[] retByteArray = new byte[0];
                TripleDES des = TripleDES.Create();
                des.IV = ivArray;
                des.Key = keyArray;
                des.Mode = CipherMode.CBC;
                des.Padding = PaddingMode.Zeros;
                ICryptoTransform desdencrypt = des.CreateDecryptor();
                retByteArray = (desdencrypt.TransformFinalBlock(toEncrypt, 0, toEncrypt.Length));
                return System.Text.ASCIIEncoding.ASCII.GetString(retByteArray);
            }
            catch (Exception ex)
            {
            }
            return "";
        }

        /// <summary>
        /// BitConverter gives "0A-FF" and removing the dashes gives "0AFF", with uppercase digits
        /// and two characters per byte.
        /// </summary>
        public static string ByteArrayToString(byte[] ba)
        {
            string hex = BitConverter.ToString(ba);
            return hex.Replace("-", "");
        }

        /// <summary>
        /// Reads two hex digits per byte, so "0AFF" gives {0x0A, 0xFF}. An odd length such as "ABC"
        /// throws when Substring(2, 2) runs past the end.
        /// </summary>
        public static byte[] StringToByteArray(string hex)
        {
            int NumberChars = hex.Length;
            byte[] bytes = new byte[NumberChars / 2];
            for (int i = 0; i < NumberChars; i += 2)
                bytes[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);
            return bytes;
        }


    }
}
