using System;
using System.Data.OleDb;

namespace lorvinix.Data.Excel
{
	public class Lector
	{
		private OleDbDataReader objDataReader = null;

		#region "Constructor"
		internal Lector(OleDbDataReader DataReader)
		{
			objDataReader = DataReader;
		}
		#endregion

		#region "Funciones Comunes"
		/// <summary>
		/// Funcion que cierra el lector
		/// </summary>
		public void Close()
		{
			objDataReader.Close();
		}
		/// <summary>
		/// Funcion que avanza en el Result Set
		/// </summary>
		/// <returns>Retorna true o false si se avanzo exitosamente o no</returns>
		public Boolean Read()
		{
			// The underlying reader is closed as soon as the rows run out, so Close is only needed
			// when stopping early.
			if (objDataReader.Read())
			{
				return true;
			}
			else
			{
				objDataReader.Close();
				return false;
			}
		}
		#endregion
			/// <summary>
			/// Indexador del objeto. Devuelve un valor o null en caso que el campo en
			/// el resultado es null.
			/// </summary>
			public Object this[string key]
			{
				get
				{
					// DBNull is turned into null, so callers can test for a missing value with a
					// plain null check.
					if(objDataReader[key] == DBNull.Value)
						return null;
					else
						return objDataReader[key];

				}
			}
		#region "Transformacion de Tipos"
		#endregion
		#region "toString"
		#endregion
	}
}
