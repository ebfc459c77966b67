/*
 * Turns a Base64 string back into text by DES-decrypting it with a fixed key and IV and reading
 * the bytes as UTF-8. The connection-string reader calls it once for each line of the
 * configuration file.
 */
using System;
using System.Linq;
using System.Text;
using System.Data;
using Microsoft.Practices.EnterpriseLibrary.Data;
using System.Net.Mail;
using System.Security.Cryptography;

namespace EBuzzSchedulerBL
{
    public class CommonMethods
    {
        public static string DecryptPassword(String sDatatoDecrypt)
        {
            Byte[] btKey = { 1, 2, 3, 4, 5, 6, 7, 8 };
            Byte[] btIV = { 0, 0, 0, 0, 0, 0, 0, 0 };

            ICryptoTransform ctCTransformReturn ;
            System.IO.MemoryStream memStream ;
            CryptoStream csCryptoStreamReturn;
            Byte[] btConvertedData ;

            SymmetricAlgorithm sma = new DESCryptoServiceProvider();
            ctCTransformReturn = sma.CreateDecryptor(btKey, btIV);
            // Input that is not valid Base64 throws a FormatException here, and bad padding makes
            // FlushFinalBlock throw; neither is caught in this method.
            btConvertedData = Convert.FromBase64String(sDatatoDecrypt);
            memStream = new System.IO.MemoryStream();

            csCryptoStreamReturn = new CryptoStream(memStream, ctCTransformReturn, CryptoStreamMode.Write);
            csCryptoStreamReturn.Write(btConvertedData, 0, btConvertedData.Length);
            csCryptoStreamReturn.FlushFinalBlock();
            csCryptoStreamReturn.Close();

            return System.Text.Encoding.UTF8.GetString(memStream.ToArray());
        }
    }
}
