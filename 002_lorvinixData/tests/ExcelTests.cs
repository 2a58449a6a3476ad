using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using lorvinix.Data.Excel;
using Xunit;

namespace lorvinix.Data.Tests
{
    public class ExcelTests
    {
        private static string NewWorkbook(string extension)
        {
            return Path.Combine(Path.GetTempPath(), "lorvinix-" + Guid.NewGuid().ToString("N") + extension);
        }

        private static List<object> ReadAll(Lector lector, string field)
        {
            var values = new List<object>();
            while (lector.Read())
            {
                values.Add(lector[field]);
            }
            return values;
        }

        [Theory]
        [InlineData(".xls")]
        [InlineData(".xlsx")]
        public void WorkbookTablesAreCreatedFilledUpdatedAndRead(string extension)
        {
            string file = NewWorkbook(extension);
            using (var tr = new Transaccion(file))
            {
                tr.CrearTabla("Personas", new NameValueCollection { { "Nombre", "TEXT" }, { "Edad", "INTEGER" } });
                foreach (var persona in new[] { "Ana:30", "Bob:40", "O'Neil:25" })
                {
                    string[] parts = persona.Split(':');
                    Assert.Equal(1, tr.Insert("Personas", new SortedList<string, object> { { "Nombre", parts[0] }, { "Edad", int.Parse(parts[1]) } }));
                }
                Assert.Equal(1, tr.Update("Personas", new SortedList<string, object> { { "Edad", 41 } }, "Nombre = 'Bob'"));
            }

            using (var tr = new Transaccion(file))
            {
                Assert.Equal(new[] { "Personas" }, tr.ObtenerNombresDeTablas());
                DataTable tabla = tr.ObtenerDataTable("Personas", "Edad > 26", "Nombre DESC");
                Assert.Equal(new object[] { "Bob", "Ana" }, tabla.Rows.Cast<DataRow>().Select(r => r["Nombre"]));
                Assert.Equal(41.0, tabla.Rows[0]["Edad"]);
                Assert.Equal(3, tr.ObtenerDataTable("Personas").Rows.Count);
                Assert.Single(tr.ObtenerDataTable("Personas", "Nombre = 'O''Neil'").Rows);

                Assert.Equal(new object[] { "Ana", "O'Neil" }, ReadAll(tr.Select("Personas", new List<string> { "Nombre", "Edad" }, "Edad < 35", "Nombre"), "Nombre"));
                Assert.Equal(new object[] { 25.0 }, ReadAll(tr.Select("Personas", new List<string> { "Edad" }, "Edad < 30"), "Edad"));
                Assert.Equal(3, ReadAll(tr.Select("Personas", new List<string> { "Nombre" }), "Nombre").Count);
                Assert.Equal(new object[] { 41.0, 30.0, 25.0 }, ReadAll(tr.SelectAsterisco("Personas", string.Empty, "Edad DESC"), "Edad"));
                Assert.Equal(new object[] { "Bob" }, ReadAll(tr.SelectAsterisco("Personas", "Edad > 40"), "Nombre"));
                Lector lector = tr.SelectAsterisco("Personas");
                Assert.True(lector.Read());
                lector.Close();
                tr.Close();
            }
            File.Delete(file);
        }

        [Fact]
        public void MissingTableNameDataOrFieldsThrowTheirMessages()
        {
            using (var tr = new Transaccion(NewWorkbook(".xlsx")))
            {
                var datos = new SortedList<string, object> { { "Nombre", "Ana" } };
                Assert.Equal("Debe especificar el nombre de la tabla.", Assert.Throws<Exception>(() => tr.Insert(string.Empty, datos)).Message);
                Assert.Equal("Debe especificar los datos a insertar.", Assert.Throws<Exception>(() => tr.Update("Personas", new SortedList<string, object>(), "1 = 1")).Message);
                Assert.Equal("Debe especificar los campos de la tabla.", Assert.Throws<Exception>(() => tr.CrearTabla("Personas", new NameValueCollection())).Message);
                Assert.Equal("Debe especificar los campos a seleccionar.", Assert.Throws<Exception>(() => tr.Select("Personas", new List<string>())).Message);
            }
        }

        [Fact]
        public void FormatoWritesEachTypeAsALiteral()
        {
            Assert.Equal("=AHORA()", Formato.Ahora());
            Assert.Equal(string.Empty, Formato.Formatear((object)null));
            Assert.Equal("'O''Brien'", Formato.Formatear((object)"O'Brien"));
            Assert.Equal("'1'", Formato.Formatear((object)true));
            Assert.Equal("'0'", Formato.Formatear((object)false));
            Assert.Equal("'42'", Formato.Formatear((object)(short)42));
            Assert.Equal("'9000000000'", Formato.Formatear((object)9000000000L));
            Assert.Equal("'2.5'", Formato.Formatear((object)2.5d));
            Assert.Equal("'14/12/2026 09:05:03'", Formato.Formatear((object)new DateTime(2026, 12, 14, 9, 5, 3)));
            Assert.Equal("'0x0AFF'", Formato.Formatear((object)new byte[] { 0x0A, 0xFF }));
            Assert.Throws<Exception>(() => Formato.Formatear((object)Guid.Empty));
        }

        [Fact]
        public void FormatoWritesADecimalWithAPointUnderASpanishCulture()
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            try
            {
                Thread.CurrentThread.CurrentCulture = new CultureInfo("es-ES");
                Assert.Equal("'1234.25'", Formato.Formatear((object)1234.25m));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }
    }
}
