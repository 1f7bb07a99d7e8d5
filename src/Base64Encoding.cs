/*
 * Converts strings to and from Base64 text by way of their UTF-8 bytes, with one static method for
 * each direction. Each method wraps any failure in a plain Exception whose message names the
 * method and carries the inner message, so callers see one exception type from either call.
 */
using System;
using System.Text;

namespace ObnoNex
{
    class Base64Encoding
    {
        public static string Base64Encode(string data)
        {
            try
            {
                byte[] encData_byte = System.Text.Encoding.UTF8.GetBytes(data);

                string encodedData = Convert.ToBase64String(encData_byte);

                return (encodedData);
            }
            catch (Exception ex)
            {
                throw new Exception("Error in Base64Encode: " + ex.Message);
            }
        }

        public static string Base64Decode(string data)
        {
            try
            {
                System.Text.UTF8Encoding encoder = new System.Text.UTF8Encoding();

                System.Text.Decoder utf8Decode = encoder.GetDecoder();
                byte[] encData_byte = Convert.FromBase64String(data);

                // The decoder counts the characters first, so the char array has exactly the right
                // size before GetChars fills it.
                int charCount = utf8Decode.GetCharCount(encData_byte, 0, encData_byte.Length);

                char[] decoded_char = new char[charCount];
                utf8Decode.GetChars(encData_byte, 0, encData_byte.Length, decoded_char, 0);

                return new string(decoded_char);
            }
            catch (Exception ex)
            {
                throw new Exception("Error in Base64Decode: " + ex.Message);
            }
        }
    }
}
