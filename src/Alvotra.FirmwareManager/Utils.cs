using System;
using System.Linq;
using System.Net;
using System.Text;

namespace Alvotra.FirmwareManager
{
    public static class Utils
    {        
        /// <summary>
        /// Konkatenuje dwa tablice bajtów w jedn¹ tablicê
        /// </summary>
        /// <param name="first">Pierwsza tablica</param>
        /// <param name="second">Druga tablica</param>
        /// <returns>Tablica skonkatenowana</returns>
        public static byte[] Combine(byte[] first, byte[] second)
        {
            // The result holds first followed by second. An empty array adds nothing, and a null
            // array throws.
            var ret = new byte[first.Length + second.Length];
            Buffer.BlockCopy(first, 0, ret, 0, first.Length);
            Buffer.BlockCopy(second, 0, ret, first.Length, second.Length);

            return ret;
        }

        /// <summary>
        /// Konkatenuje trzy tablice bajtów w jedn¹ tablicê
        /// </summary>
        /// <param name="first">Pierwsza tablica</param>
        /// <param name="second">Druga tablica</param>
        /// <param name="third">Trzecia tablica</param>
        /// <returns>Tablica skonkatenowana</returns>
        public static byte[] Combine(byte[] first, byte[] second, byte[] third)
        {
            // The arrays are laid out in argument order, each starting where the previous one
            // ends.
            var ret = new byte[first.Length + second.Length + third.Length];
            Buffer.BlockCopy(first, 0, ret, 0, first.Length);
            Buffer.BlockCopy(second, 0, ret, first.Length, second.Length);
            Buffer.BlockCopy(third, 0, ret, first.Length + second.Length, third.Length);

            return ret;
        }

        /// <summary>
        /// Konkatenuje cztery tablice bajtów w jedn¹ tablicê
        /// </summary>
        /// <param name="first">Pierwsza tablica</param>
        /// <param name="second">Druga tablica</param>
        /// <param name="third">Trzecia tablica</param>
        /// <param name="fourth">Czwarta tablica</param>
        /// <returns>Tablica skonkatenowana</returns>
        public static byte[] Combine(byte[] first, byte[] second, byte[] third, byte[] fourth)
        {
            var ret = new byte[first.Length + second.Length + third.Length + fourth.Length];
            Buffer.BlockCopy(first, 0, ret, 0, first.Length);
            Buffer.BlockCopy(second, 0, ret, first.Length, second.Length);
            Buffer.BlockCopy(third, 0, ret, first.Length + second.Length, third.Length);
            Buffer.BlockCopy(fourth, 0, ret, first.Length + second.Length + third.Length, fourth.Length);

            return ret;
        }

        /// <summary>
        /// Zwraca wycinek tablicy
        /// </summary>
        /// <param name="buffer">Buffor</param>
        /// <param name="length">D³ugoœæ wycinka</param>
        /// <returns></returns>
        public static byte[] SubArray(byte[] buffer, int length)
        {
            return SubArray(buffer, 0, length);
        }

        /// <summary>
        /// Zwraca wycinek tablicy
        /// </summary>
        /// <param name="buffer">Buffor</param>
        /// <param name="index">Indeks pocz¹tkowy</param>
        /// <param name="length">D³ugoœæ wycinka</param>
        /// <returns></returns>
        public static byte[] SubArray(byte[] buffer, int index, int length)
        {
            // index plus length must fit within buffer, or Buffer.BlockCopy throws
            // ArgumentException. A length of 0 gives an empty array.
            var ret = new byte[length];
            Buffer.BlockCopy(buffer, index, ret, 0, length);
            return ret;
        }

        /// <summary>
        /// Kopiuje tablicê
        /// </summary>
        /// <param name="src">Tablica Ÿród³owa</param>
        /// <param name="dst">Tablica docelowa</param>
        /// <param name="dstOffset">Indeks do tablicy docelowej, w którym rozpoczyna siê kopiowanie</param>
        public static void ArrayCopy(byte[] src, byte[] dst, int dstOffset)
        {
            // The whole of src is copied, so dst needs at least dstOffset + src.Length bytes.
            Buffer.BlockCopy(src, 0, dst, dstOffset, src.Length);
        }

        /// <summary>
        /// Konwertuje tablicê bajtów na ci¹g szesnastkowy
        /// </summary>
        /// <param name="buffer">Tablica bajtów</param>
        /// <returns>Tablica w postaci ci¹gu szesnastkowego</returns>
        public static string HexDump(byte[] buffer)
        {
            // Each byte becomes two lowercase hex digits followed by a space, trailing space
            // included: {0x0A, 0xFF} gives "0a ff ". An empty array gives an empty string.
            var str = new StringBuilder();

            foreach (var b in buffer)
            {
                str.Append(b.ToString("x2"));
                str.Append(" ");
            }

            return str.ToString();
        }

        /// <summary>
        /// Metoda porównuje dwie tablice bajtów
        /// </summary>
        /// <param name="a1">Tablica pierwsza</param>
        /// <param name="a2">Tablica druga</param>
        /// <param name="length">D³ugoœæ porównania</param>
        /// <returns>True, jeœli s¹ identyczne; false – w przeciwnym razie</returns>
        public static bool ByteArrayCompare(byte[] a1, byte[] a2, uint length)
        {
            // Arrays shorter than length give false rather than an index error. A length of 0
            // gives true for any two non-null arrays.
            if ((a1.Length < length) || (a2.Length < length))
            {
                return false;
            }

            // Only the first length bytes are compared, so arrays that differ beyond them count as
            // equal.
            for (int i = 0; i < length; i++)
            {
                if (a1[i] != a2[i])
                {
                    return false;
                }
            }

            return true;
        }


        /// <summary>
        /// Zwraca datê i czas wyproduukowania danego firmware'u
        /// </summary>
        /// <param name="released">Data i czas</param>
        /// <returns>String z datê w postaci sformatowanej</returns>
        public static string GetFwDateTime(this DateTime? released)
        {
            // A missing date shows a placeholder with the same shape as the formatted value.
            if (!released.HasValue)
            {
                return "--.--.---- --:--:--";
            }

            return string.Format("{0}", released.Value.ToString("dd.MM.yyyy HH:mm:ss"));
        }

        /// <summary>
        /// Zwraca datê wczytania licencji w postaci sformatowanej
        /// </summary>
        /// <param name="timestamp">Data i czas w postaci Unix Timestamp</param>
        /// <returns>String z datê w postaci sformatowanej</returns>
        public static string GetLoadTime(this Int64 timestamp)
        {
            // Zero and negative timestamps show a placeholder with the same shape as a formatted
            // date.
            if (timestamp <= 0)
            {
                return "--.--.---- --:--:--";
            }

            var dt = new DateTime();
            // Seconds are added to midnight 1 January 1970 with no time-zone conversion; 86400
            // gives "02.01.1970 00:00:00". Values beyond the DateTime range make AddSeconds throw.
            dt = DateTime.Parse("1970-01-01 00:00:00.000");
            dt = dt.AddSeconds(timestamp);
            return string.Format("{0}", dt.ToString("dd.MM.yyyy HH:mm:ss"));
        }

        /// <summary>
        /// Zwraca typ produktu na podstawie enumeratora typu urz¹dzenia
        /// </summary>
        /// <param name="deviceType">Typ urz¹dzenia</param>
        /// <returns>Typ produktu</returns>
        public static ProductType DeviceTypeToProductType(DeviceType deviceType)
        {
            switch (deviceType)
            {
                case DeviceType.CCR_CU:
                case DeviceType.CCR_HS:
                case DeviceType.CCR_HS3:
                case DeviceType.CCR_HS3T:
                case DeviceType.CCR_CU15:
                    return ProductType.CCR;
                case DeviceType.FREEDOM:
                    return ProductType.FD;
                case DeviceType.FREEDOM3:
                    return ProductType.FD3;
                case DeviceType.FORCE:
                    return ProductType.Force;
            }

            // Any device type not listed above maps to Unknown.
            return ProductType.Unknown;
        }

        /// <summary>
        /// Metoda usuwa zbêdne znaki z ci¹gu
        /// </summary>
        /// <param name="str">Ci¹g roboczy</param>
        /// <returns>Ci¹g przefiltrowany</returns>
        public static string TrimDesc(this string str)
        {
            // Trim runs before the NUL trim, so whitespace sitting in front of NUL padding stays:
            // " abc \0\0" becomes "abc ".
            return str.Trim().TrimEnd((char)0);
        }

        /// <summary>
        /// Metoda porównuje dwie wersje
        /// </summary>
        /// <param name="ver1">Wersja nowsza</param>
        /// <param name="ver2">Wersja do porównania</param>
        /// <returns>Zwraca true lub false</returns>
        public static bool CompareVersions(string ver1, string ver2)
        {
            if (string.IsNullOrEmpty(ver1) || string.IsNullOrEmpty(ver2))
            {
                return false;
            }

            try
            {
                // Any part that is not an integer, including an empty part as in "1..2", makes
                // int.Parse throw, and the catch turns that into false.
                var ver1Numbers = ver1.Split('.').Select(int.Parse).ToArray();
                var ver2Numbers = ver2.Split('.').Select(int.Parse).ToArray();

                if ((ver1Numbers.Length < 3) || (ver2Numbers.Length < 3))
                {
                    return false;
                }

                // The result is true only when ver2 is strictly greater than ver1, checked from
                // the most significant number down. "1.2.3" against "1.3.0" gives true; against
                // "1.2.3" or "1.1.9" it gives false.
                if (ver2Numbers[0] > ver1Numbers[0])
                {
                    return true;
                }
                if (ver2Numbers[0] == ver1Numbers[0] && ver2Numbers[1] > ver1Numbers[1])
                {
                    return true;
                }
                if (ver2Numbers[0] == ver1Numbers[0] && ver2Numbers[1] == ver1Numbers[1] && ver2Numbers[2] > ver1Numbers[2])
                {
                    return true;
                }
                if (ver1Numbers.Length > 3 && ver2Numbers.Length > 3 &&
                    ver2Numbers[0] == ver1Numbers[0] && ver2Numbers[1] == ver1Numbers[1] &&
                    ver2Numbers[2] == ver1Numbers[2] &&
                    ver2Numbers[3] > ver1Numbers[3])
                {
                    return true;
                }

                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Metoda porównuje dwie wersje na komputer
        /// </summary>
        /// <param name="ver1">Wersja nowsza</param>
        /// <param name="ver2">Wersja do porównania</param>
        /// <returns>Zwraca true lub false</returns>
        public static bool CompareMacVersions(string ver1, string ver2)
        {
            if (string.IsNullOrEmpty(ver1) || string.IsNullOrEmpty(ver2))
            {
                return false;
            }

            try
            {
                var ver1Numbers = ver1.Split('.').Select(int.Parse).ToArray();
                var ver2Numbers = ver2.Split('.').Select(int.Parse).ToArray();

                if ((ver1Numbers.Length < 3) || (ver2Numbers.Length < 3))
                {
                    return false;
                }

                if (ver2Numbers[0] > ver1Numbers[0])
                {
                    return true;
                }
                if (ver2Numbers[0] == ver1Numbers[0] && ver2Numbers[1] > ver1Numbers[1])
                {
                    return true;
                }
                if (ver2Numbers[0] == ver1Numbers[0] && ver2Numbers[1] == ver1Numbers[1] && ver2Numbers[2] > ver1Numbers[2])
                {
                    return true;
                }

                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Metoda sprawdza, czy adres istnieje
        /// </summary>
        /// <param name="uri">Adres</param>
        /// <returns>true, jeœli istnieje; false – w przeciwnym razie</returns>
        public static bool ExistsUri(Uri uri)
        {
            try
            {
                // A scheme other than HTTP or HTTPS yields a request that is not an
                // HttpWebRequest, so it returns false.
                var request = WebRequest.Create(uri) as HttpWebRequest;

                if (null == request)
                {
                    return false;
                }
                // HEAD asks only for headers, so no body is downloaded.
                request.Method = "HEAD";

                // Error statuses such as 404 make GetResponse throw a WebException, which the
                // catch turns into false.
                var response = request.GetResponse() as HttpWebResponse;

                // A redirect leaves ResponseUri different from uri, so a moved address counts as
                // missing; the response is closed before returning.
                if (null == response || !response.ResponseUri.Equals(uri))
                {
                    response?.Close();
                    return false;
                }
                using (response)
                    return (HttpStatusCode.OK == response.StatusCode);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Metoda tworzy katalog
        /// </summary>
        /// <param name="path">Œcie¿ka do folderu</param>
        /// <returns>true, jeœli uda³o siê utworzyæ katalog; false – w przeciwnym razie</returns>
        public static bool CreateDirectory(string path)
        {
            try
            {
                // An existing folder also counts as success; any failure is logged and reported as
                // false rather than thrown.
                if (!System.IO.Directory.Exists(path))
                {
                    System.IO.Directory.CreateDirectory(path);
                }
            }
            catch (Exception ex)
            {
                Logger.ErrorFormat(79345, ex);
                return false;
            }

            return true;
        }
    }
}
