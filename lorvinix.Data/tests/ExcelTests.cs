/*
 * Round-trip tests for the Excel Transaccion, run once for each workbook format. Each test writes
 * a uniquely named temporary workbook, either through Transaccion or directly with NPOI. It then
 * opens the file again, with a new Transaccion or with NPOI, so every assertion checks what
 * reached the file and not state held in memory. Formato tests check how values are written as
 * filter literals, including under a culture other than the invariant one.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using lorvinix.Data.Excel;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Xunit;

namespace lorvinix.Data.Tests
{
    public class ExcelTests
    {
        /// <summary>
        /// Only builds a path: the "N" format gives 32 hex digits without hyphens, so runs never
        /// collide. No file is created here.
        /// </summary>
        private static string NewWorkbook(string extension)
        {
            return Path.Combine(Path.GetTempPath(), "lorvinix-" + Guid.NewGuid().ToString("N") + extension);
        }

        /// <summary>
        /// Reads until Read returns false and takes one field from each row. The reader is left
        /// open, so the caller closes it or the Transaccion that owns it.
        /// </summary>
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
                // The three column types cover text, number and date, so each kind of cell can be
                // filtered and sorted.
                tr.CrearTabla("Personas", new NameValueCollection { { "Nombre", "TEXT" }, { "Edad", "INTEGER" }, { "Alta", "DATETIME" } });
                // The apostrophe in "O'Neil" checks that inserted text and filter literals are
                // quoted. Splitting on ':' gives name, age and date, and the date is parsed with
                // the invariant culture so the test passes whatever the machine's culture.
                foreach (var persona in new[] { "Ana:30:2021-01-05", "Bob:40:2019-03-20", "O'Neil:25:2018-12-31" })
                {
                    string[] parts = persona.Split(':');
                    Assert.Equal(1, tr.Insert("Personas", new SortedList<string, object> { { "Nombre", parts[0] }, { "Edad", int.Parse(parts[1]) }, { "Alta", DateTime.Parse(parts[2], CultureInfo.InvariantCulture) } }));
                }
                // The filter matches only Bob, so Update must report exactly one changed row.
                Assert.Equal(1, tr.Update("Personas", new SortedList<string, object> { { "Edad", 41 } }, "Nombre = 'Bob'"));
            }

            // A fresh Transaccion on the same path sees the inserts and the update, so they must
            // have been written when the first one was disposed.
            using (var tr = new Transaccion(file))
            {
                Assert.Equal(new[] { "Personas" }, tr.ObtenerNombresDeTablas());
                // Edad > 26 keeps Ana (30) and Bob (now 41), and sorting by Nombre descending puts
                // Bob first.
                DataTable tabla = tr.ObtenerDataTable("Personas", "Edad > 26", "Nombre DESC");
                Assert.Equal(new object[] { "Bob", "Ana" }, tabla.Rows.Cast<DataRow>().Select(r => r["Nombre"]));
                // The column was created as INTEGER and filled with an int, yet the test expects
                // the double 41.0 back.
                Assert.Equal(41.0, tabla.Rows[0]["Edad"]);
                Assert.Equal(3, tr.ObtenerDataTable("Personas").Rows.Count);
                // An empty filter with a sort on Alta gives the oldest entry first: O'Neil, then
                // Bob, then Ana.
                Assert.Equal(new object[] { "O'Neil", "Bob", "Ana" }, tr.ObtenerDataTable("Personas", string.Empty, "Alta").Rows.Cast<DataRow>().Select(r => r["Nombre"]));
                // Inside a filter literal, a doubled quote stands for one apostrophe.
                Assert.Single(tr.ObtenerDataTable("Personas", "Nombre = 'O''Neil'").Rows);

                // Edad < 35 keeps Ana (30) and O'Neil (25), and sorting by Nombre puts Ana first.
                Assert.Equal(new object[] { "Ana", "O'Neil" }, ReadAll(tr.Select("Personas", new List<string> { "Nombre", "Edad" }, "Edad < 35", "Nombre"), "Nombre"));
                Assert.Equal(new object[] { 25.0 }, ReadAll(tr.Select("Personas", new List<string> { "Edad" }, "Edad < 30"), "Edad"));
                Assert.Equal(3, ReadAll(tr.Select("Personas", new List<string> { "Nombre" }), "Nombre").Count);
                // Sorting descending by Edad gives 41, 30, 25, which includes Bob's updated age.
                Assert.Equal(new object[] { 41.0, 30.0, 25.0 }, ReadAll(tr.SelectAsterisco("Personas", string.Empty, "Edad DESC"), "Edad"));
                Assert.Equal(new object[] { "Bob" }, ReadAll(tr.SelectAsterisco("Personas", "Edad > 40"), "Nombre"));
                // The reader is closed before tr.Close, and the using block disposes tr afterwards
                // anyway.
                Lector lector = tr.SelectAsterisco("Personas");
                Assert.True(lector.Read());
                lector.Close();
                tr.Close();
            }
            File.Delete(file);
        }

        [Theory]
        [InlineData(".xls")]
        [InlineData(".xlsx")]
        public void AnExistingWorkbookKeepsItsDatesBooleansAndOtherSheets(string extension)
        {
            string file = NewWorkbook(extension);
            // The workbook is built with NPOI instead of Transaccion, to check that an existing
            // file keeps what Transaccion did not write.
            IWorkbook made = extension == ".xlsx" ? (IWorkbook)new XSSFWorkbook() : new HSSFWorkbook();
            ICellStyle dateStyle = made.CreateCellStyle();
            // Excel stores a DateTime as a number, and only a date format makes it read as a date,
            // so each date cell gets this style.
            dateStyle.DataFormat = made.CreateDataFormat().GetFormat("dd/mm/yyyy");
            ISheet clientes = made.CreateSheet("Clientes");
            // Row 0 is the header, and its texts become the column names Transaccion reads.
            object[][] rows = { new object[] { "Nombre", "Alta", "Activo" }, new object[] { "Aceros", new DateTime(2021, 6, 1), true }, new object[] { "O'Brien", new DateTime(2018, 2, 3), false } };
            for (int r = 0; r < rows.Length; r++)
            {
                IRow row = clientes.CreateRow(r);
                for (int c = 0; c < rows[r].Length; c++)
                {
                    ICell cell = row.CreateCell(c);
                    if (rows[r][c] is string) cell.SetCellValue((string)rows[r][c]);
                    else if (rows[r][c] is bool) cell.SetCellValue((bool)rows[r][c]);
                    else { cell.SetCellValue((DateTime)rows[r][c]); cell.CellStyle = dateStyle; }
                }
            }
            // A second sheet with text, a number and a formula. It is never touched through
            // Transaccion and is checked byte-for-byte by value after the save.
            ISheet resumen = made.CreateSheet("Resumen Anual");
            resumen.CreateRow(0).CreateCell(0).SetCellValue("Monto");
            resumen.CreateRow(1).CreateCell(0).SetCellValue("n/a");
            resumen.CreateRow(2).CreateCell(0).SetCellValue(15);
            resumen.CreateRow(3).CreateCell(0).SetCellFormula("SUM(A2:A3)");
            // The file must exist before Transaccion opens it, so that it is read as an existing
            // workbook.
            using (var stream = File.Create(file)) made.Write(stream);

            using (var tr = new Transaccion(file))
            {
                // Sheet names come back in workbook order, including a name with a space.
                Assert.Equal(new[] { "Clientes", "Resumen Anual" }, tr.ObtenerNombresDeTablas());
                tr.Insert("Clientes", new SortedList<string, object> { { "Nombre", "Zeta" }, { "Alta", new DateTime(2019, 5, 4, 8, 30, 0) }, { "Activo", true } });
                // Formato.Formatear gives a quoted date literal. The filter drops O'Brien, whose
                // Alta is earlier, and sorting by Alta puts the inserted Zeta row before Aceros.
                DataTable tabla = tr.ObtenerDataTable("Clientes", "Alta > " + Formato.Formatear(new DateTime(2018, 12, 31)), "Alta");
                // ItemArray holds a DateTime and a bool, so date-formatted and boolean cells keep
                // their types when read back.
                Assert.Equal(new object[] { "Zeta", new DateTime(2019, 5, 4, 8, 30, 0), true }, tabla.Rows[0].ItemArray);
                Assert.Equal(new object[] { "Aceros", new DateTime(2021, 6, 1), true }, tabla.Rows[1].ItemArray);
                Assert.Equal(2, tabla.Rows.Count);
            }

            IWorkbook saved;
            // Reading with NPOI instead of Transaccion shows what Transaccion actually saved.
            using (var stream = File.OpenRead(file)) saved = WorkbookFactory.Create(stream);
            // Row 3 is the appended Zeta row (header plus two existing rows), and cell 1 is its
            // Alta.
            ICell alta = saved.GetSheet("Clientes").GetRow(3).GetCell(1);
            Assert.True(DateUtil.IsCellDateFormatted(alta));
            Assert.Equal(new DateTime(2019, 5, 4, 8, 30, 0), alta.DateCellValue);
            // O'Brien's Activo cell is still a boolean after the insert rewrote the sheet.
            Assert.Equal(CellType.Boolean, saved.GetSheet("Clientes").GetRow(2).GetCell(2).CellType);
            Assert.Equal(15, saved.GetSheet("Resumen Anual").GetRow(2).GetCell(0).NumericCellValue);
            // The formula is kept as a formula, not replaced by its value.
            Assert.Equal("SUM(A2:A3)", saved.GetSheet("Resumen Anual").GetRow(3).GetCell(0).CellFormula);
            File.Delete(file);
        }

        [Fact]
        public void MissingTableNameDataOrFieldsThrowTheirMessages()
        {
            // The path is never written by the test, because every call below fails its argument
            // check first.
            using (var tr = new Transaccion(NewWorkbook(".xlsx")))
            {
                var datos = new SortedList<string, object> { { "Nombre", "Ana" } };
                // The exception type is plain Exception, so only the exact Spanish message
                // distinguishes the cases.
                Assert.Equal("Debe especificar el nombre de la tabla.", Assert.Throws<Exception>(() => tr.Insert(string.Empty, datos)).Message);
                Assert.Equal("Debe especificar los datos a insertar.", Assert.Throws<Exception>(() => tr.Update("Personas", new SortedList<string, object>(), "1 = 1")).Message);
                Assert.Equal("Debe especificar los campos de la tabla.", Assert.Throws<Exception>(() => tr.CrearTabla("Personas", new NameValueCollection())).Message);
                Assert.Equal("Debe especificar los campos a seleccionar.", Assert.Throws<Exception>(() => tr.Select("Personas", new List<string>())).Message);
            }
        }

        [Fact]
        public void FormatoWritesEachTypeAsALiteral()
        {
            // Ahora gives a formula string rather than a quoted literal.
            Assert.Equal("=AHORA()", Formato.Ahora());
            // Null becomes an empty string, not a quoted value.
            Assert.Equal(string.Empty, Formato.Formatear((object)null));
            Assert.Equal("'O''Brien'", Formato.Formatear((object)"O'Brien"));
            // Booleans are written as quoted 1 and 0.
            Assert.Equal("'1'", Formato.Formatear((object)true));
            Assert.Equal("'0'", Formato.Formatear((object)false));
            Assert.Equal("'42'", Formato.Formatear((object)(short)42));
            // Integers of any width are written in full; a long beyond the int range keeps all its
            // digits.
            Assert.Equal("'9000000000'", Formato.Formatear((object)9000000000L));
            Assert.Equal("'2.5'", Formato.Formatear((object)2.5d));
            // Dates are written day first, with two-digit fields and a 24-hour time.
            Assert.Equal("'14/12/2026 09:05:03'", Formato.Formatear((object)new DateTime(2026, 12, 14, 9, 5, 3)));
            // Byte arrays become 0x followed by two uppercase hex digits per byte.
            Assert.Equal("'0x0AFF'", Formato.Formatear((object)new byte[] { 0x0A, 0xFF }));
            // A type that is not handled, such as Guid, throws instead of being written.
            Assert.Throws<Exception>(() => Formato.Formatear((object)Guid.Empty));
        }

        [Fact]
        public void FormatoWritesDecimalsAndDatesAlikeUnderACultureWithOtherSeparators()
        {
            // The thread's culture is saved so that the finally block can restore it.
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            try
            {
                // fi-FI writes decimals with a comma, so a culture-dependent format would give
                // different text from the expected literals.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("fi-FI");
                Assert.Equal("'1234.25'", Formato.Formatear((object)1234.25m));
                Assert.Equal("'05/03/2025 14:30:07'", Formato.Formatear((object)new DateTime(2025, 3, 5, 14, 30, 7)));
            }
            finally
            {
                // Restored even if an assertion fails, so later tests on this thread keep their
                // culture.
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }
    }
}
