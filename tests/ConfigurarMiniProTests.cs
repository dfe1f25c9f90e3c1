/*
 * Tests drive the firmware loader, the logger and the startup routine through the DFU calls. Each
 * test works in its own temporary folder, with the LMDFU_FLASH environment variable naming a file
 * that the tests read back as the device's flash. Firmware tests check that the image lands at
 * offset 0x2800 of a 0x40000-byte flash, with the rest left at 0xFF. Failure tests check which Err
 * each broken step returns. Because logPath and the environment variable are shared by the whole
 * process, each test sets them itself before use.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace ConfiguraMiniPro.Tests
{
    //Pruebas de los trabajos del programa, con la flash del dispositivo de prueba en un archivo temporal
    public class ConfigurarMiniProTests
    {
        //Carpeta temporal para cada prueba
        private readonly string carpeta = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

        private string ConDispositivo()
        {
            // The tests expect the device to open only while this variable is set; with it null,
            // the open returns -3.
            string flash = Path.Combine(carpeta, "flash.img");
            Environment.SetEnvironmentVariable("LMDFU_FLASH", flash);
            return flash;
        }

        private string Imagen(int longitud)
        {
            byte[] bytes = new byte[longitud];
            // Seeding with the length gives the same bytes for the same size on every run.
            new Random(longitud).NextBytes(bytes);
            string nombre = Path.Combine(carpeta, longitud + ".bin");
            File.WriteAllBytes(nombre, bytes);
            return nombre;
        }

        [Fact]
        public void MainCreaElLogYAbreLaVentana()
        {
            string titulo = null;
            // Runs once the message loop is idle: it records the title of the first open form and
            // exits the loop so that Main returns.
            EventHandler cerrar = (s, e) => { titulo = Application.OpenForms[0].Text; Application.Exit(); };
            string anterior = Environment.CurrentDirectory;
            // The log path is relative, so the log file is created under the temporary folder; the
            // finally block restores the old directory.
            Environment.CurrentDirectory = carpeta;
            Application.Idle += cerrar;
            try
            {
                typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new string[0] });
            }
            finally
            {
                Application.Idle -= cerrar;
                Environment.CurrentDirectory = anterior;
            }
            Assert.Equal("Diagnostic Utility v.1.0", titulo);
            string[] lineas = File.ReadAllLines(Path.Combine(carpeta, Program.logPath));
            // The slashes of the short date become dashes so the date can be part of a file name.
            Assert.Equal(Path.Combine("Logs", "MiniProLogger " + DateTime.Now.ToShortDateString().Replace('/', '-') + ".dat"), Program.logPath);
            Assert.Equal(" ###########################################################################", lineas[1]);
            Assert.EndsWith("\tSeltator® MINIPRO Diagnostic Utility v1.0", lineas[2]);
        }

        [Fact]
        public void LoggerAgregaFechaTabuladorYMensaje()
        {
            // logPath is static, so it points at a fresh file to keep lines from other tests out
            // of the count.
            Program.logPath = Path.Combine(carpeta, "log.dat");
            Program.Logger("uno");
            Program.Logger("dos");
            string[] lineas = File.ReadAllLines(Program.logPath);
            Assert.Equal(2, lineas.Length);
            // Each line holds the date, a tab and the message.
            string[] partes = lineas[1].Split('\t');
            Assert.True(DateTime.TryParse(partes[0], out _));
            Assert.Equal("dos", partes[1]);
        }

        [Fact]
        public void CargarFirmwareEscribeCadaImagenEnLaFlash()
        {
            string flash = ConDispositivo();
            ConfigurarMiniPro ventana = new ConfigurarMiniPro();
            // The smaller image goes second, so the 0xFF check after its 1000 bytes shows that the
            // flash is erased before each download rather than only overwritten.
            foreach (int longitud in new[] { 3000, 1000 })
            {
                string imagen = Imagen(longitud);
                Assert.Equal(Err.OK, ventana.CargarFirmware(imagen));
                byte[] memoria = File.ReadAllBytes(flash);
                Assert.Equal(0x40000, memoria.Length);
                // 0x2800 is 10240, the offset where the image starts.
                Assert.Equal(File.ReadAllBytes(imagen), memoria.Skip(0x2800).Take(longitud));
                Assert.All(memoria.Skip(0x2800 + longitud), b => Assert.Equal(0xFF, b));
            }
        }

        [Fact]
        public void CargarFirmwareDevuelveElErrDeCadaFalla()
        {
            ConfigurarMiniPro ventana = new ConfigurarMiniPro();
            Environment.SetEnvironmentVariable("LMDFU_FLASH", null);
            Assert.Equal(Err.INCUBATOR_NOT_FOUND_ERROR, ventana.CargarFirmware(Imagen(10)));
            ConDispositivo();
            // 0x40000 - 0x2800 leaves 251904 bytes after the offset, and an image one byte larger
            // must fail the write.
            Assert.Equal(Err.FLASH_MEMORY_WRITE_ERROR, ventana.CargarFirmware(Imagen(0x40000 - 0x2800 + 1)));
            TexasDFU dfu = new TexasDFU();
            // A fresh object whose handle was never opened must fail the erase.
            Assert.Equal(Err.FLASH_MEMORY_ERASE_ERROR, dfu.ClearFlash(dfu.lmdfuHandle, ref dfu.pDFU));
        }

        [Fact]
        public void LlamadasDFUDevuelvenElEnteroDeLaLibreria()
        {
            TexasDFU dfu = new TexasDFU();
            Environment.SetEnvironmentVariable("LMDFU_FLASH", null);
            Assert.Equal(-3, dfu.__LMDFUDeviceOpen(0, ref dfu.psDevInfo, ref dfu.lmdfuHandle));
            ConDispositivo();
            Assert.Equal(0, dfu.__LMDFUDeviceOpen(0, ref dfu.psDevInfo, ref dfu.lmdfuHandle));
            Assert.Equal(0x1CBE, dfu.psDevInfo.usVID);
            Assert.True(dfu.psDevInfo.bDFUMode);
            byte[] imagen = new byte[16];
            Assert.Equal(-6, dfu.__LMDFUIsValidImage(dfu.lmdfuHandle, ref imagen, 16, false));
            // With these four bytes at offset 8, the same otherwise zeroed image is accepted.
            new byte[] { (byte)'U', (byte)'F', (byte)'D', 16 }.CopyTo(imagen, 8);
            Assert.Equal(0, dfu.__LMDFUIsValidImage(dfu.lmdfuHandle, ref imagen, 16, false));
            Assert.Equal(0, dfu.__LMDFUDeviceClose(dfu.lmdfuHandle, false));
            Assert.Equal(-1, dfu.__LMDFUModeSwitch(dfu.lmdfuHandle));
        }

        [Fact]
        public void ErrYProgramErrTienenLosMismosNombresYNumeros()
        {
            // Names are compared in order, and then each value is matched by name, so the same Err
            // has the same name and number in both enums.
            Assert.Equal(Enum.GetNames(typeof(Program.Err)), Enum.GetNames(typeof(Err)));
            foreach (Err err in Enum.GetValues(typeof(Err)))
            {
                Assert.Equal((int)err, (int)Enum.Parse(typeof(Program.Err), err.ToString()));
            }
        }
    }
}
