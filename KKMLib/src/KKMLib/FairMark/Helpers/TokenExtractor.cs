/*
 * Fingerprints the running program's executable file. It takes the entry assembly's file path and
 * hashes the whole file, giving either a Base64 SHA-256 digest or a CRC-32 written as eight
 * uppercase hex digits. Both methods throw InvalidOperationException when there is no entry
 * assembly path. The CRC is computed bit by bit in a private routine that reads the file one byte
 * at a time.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;

namespace KKMLib.FairMark.Helpers
{
    public class TokenExtractor
    {
        public static string GetToken()
        {
            var exePath = Assembly.GetEntryAssembly()?.Location;
            if (exePath == null)
            {
                throw new InvalidOperationException("Не удалось определить путь к исполняемому файлу");
            }

            var filePath = exePath;
            using var sha256 = SHA256.Create();
            using var fileStream = File.OpenRead(filePath);
            // A SHA-256 digest is 32 bytes, which Base64 encodes as 44 characters ending in a
            // single '='.
            return Convert.ToBase64String(sha256.ComputeHash(fileStream));
        }

        public static string GetTokenALT()
        {
            // Получаем путь к исполняемому файлу приложения
            var exePath = Assembly.GetEntryAssembly()?.Location;
            if (exePath == null)
            {
                throw new InvalidOperationException("Не удалось определить путь к исполняемому файлу");
            }

            // Вычисляем CRC32 хеш для .NET 4.5
            var checksum = CalculateCrc32(exePath);

            // Возвращаем hex представление в верхнем регистре длиной 8 символов
            return checksum.ToString("X8");
        }

        // Реализация CRC32 для .NET 4.5
        private static uint CalculateCrc32(string filePath)
        {
            // This is the reflected CRC-32 polynomial, so bits are taken least significant first
            // and the register shifts right.
            const uint polynomial = 0xEDB88320;
            uint crc = 0xFFFFFFFF;

            using (var fileStream = File.OpenRead(filePath))
            {
                int b;
                while ((b = fileStream.ReadByte()) != -1)
                {
                    crc ^= (byte)b;
                    for (int i = 0; i < 8; i++)
                    {
                        if ((crc & 1) == 1)
                        {
                            crc = (crc >> 1) ^ polynomial;
                        }
                        else
                        {
                            crc >>= 1;
                        }
                    }
                }
            }

            // The final inversion pairs with the all-ones start value, so an empty file yields 0,
            // which X8 formats as "00000000".
            return ~crc;
        }
    }
}
