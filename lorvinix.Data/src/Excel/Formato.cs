/*
 * Turns .NET values into quoted text literals. Formatear(object) picks a typed overload from the
 * value's runtime type name, and every typed overload ends in the string overload, which wraps the
 * text in single quotes and doubles any quote inside it. Ahora returns a fixed formula text.
 */
using System;

namespace lorvinix.Data.Excel
{
    public class Formato
    {
		#region "Funciones Comunes"
		public static string Ahora()
		{
			return "=AHORA()";
		}
		#endregion
		#region "Constructor"
		#endregion
		#region "Transformaciones de Tipos"
        public static string Formatear(object valor)
        {
			if (valor == null)
			{
				return string.Empty;
			}

			// Matches on the simple type name, so a boxed nullable arrives as its underlying type;
			// types not listed, such as Single, Char or UInt32, reach the exception.
			switch (valor.GetType().Name)
			{
				case "String":
					return Formatear(Convert.ToString(valor)); 
				case "Int16":
				case "Int32":
				case "Int64":
				case "Byte":
					return Formatear(Convert.ToInt64(valor));
				case "Double":
					return Formatear(Convert.ToDouble(valor));
				case "Decimal":
					return Formatear(Convert.ToDecimal(valor));
				case "DateTime":
					return Formatear(Convert.ToDateTime(valor));
				case "Boolean":
					return Formatear(Convert.ToBoolean(valor));
				case "Byte[]":
					return Formatear((byte[])valor);
				default:
					throw new Exception("Tipo de valor no contemplado en FormatoBD.");
			}
        }

		public static string Formatear(string valor)
		{
			// Example: O'Brien becomes 'O''Brien', and null becomes ''.
			return "'" + (valor ?? string.Empty).Replace("'", "''") + "'"; 
		}

		public static string Formatear(DateTime valor)
		{
			// Uses a fixed day-first pattern in the invariant culture, so the output does not depend
			// on the machine's date settings.
			return Formatear(valor.ToString("dd/MM/yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
		}

		public static string Formatear(bool valor)
		{
			string sBooleano;
			if (valor)
			{
				sBooleano = "1"; 
			}
			else
			{
				sBooleano = "0";
			}


			// true gives '1' and false gives '0'.
			return Formatear(sBooleano);
		}

		public static string Formatear(long valor)
		{
			return Formatear(valor.ToString().Trim());
		}

		public static string Formatear(decimal valor)
		{
			string cadenaInsert = valor.ToString(System.Globalization.CultureInfo.InvariantCulture).Trim();
			// The invariant culture gives a '.' decimal point whatever the current culture.
			return Formatear(cadenaInsert);
		}

		public static string Formatear(double valor)
		{
			// Convert.ToDecimal throws OverflowException for NaN, infinity or values beyond
			// decimal's range.
			return Formatear(Convert.ToDecimal(valor));
		}

		public static string Formatear(byte[] valor)
		{
			// Bytes 0x0A, 0xFF give "0A-FF", so the result is '0x0AFF'.
			string byteString = BitConverter.ToString(valor);
			return Formatear("0x" + byteString.Replace("-", string.Empty));
		}
		#endregion
	}
}
