using System;
using System.Text;

namespace ApiObjects
{
    public static class CRC8
    {
        /// <summary>
        /// CRC-8 de TicketBAI (especificaciones del sistema TicketBAI): polinomio x^8 + x^2 + x + 1 (0x07),
        /// valor inicial 0, sin reflejar entrada ni salida y sin XOR final, sobre los bytes UTF-8 de la cadena.
        /// Se devuelve como 3 dígitos decimales (000-255).
        /// </summary>
        public static string calculate(string cadena)
        {
            byte crc = 0;
            foreach (byte b in Encoding.UTF8.GetBytes(cadena))
            {
                crc ^= b;
                for (int i = 0; i < 8; i++)
                {
                    crc = (byte)((crc & 0x80) != 0 ? (crc << 1) ^ 0x07 : crc << 1);
                }
            }
            return crc.ToString("000");
        }
    }
}
