using System;
using System.IO;
using System.Windows.Forms;
using System.IO.Ports;

namespace ConfiguraMiniPro
{
    /// <summary>
    /// Entry point and shared log writer. Its nested Err mirrors the namespace-level Err value for
    /// value.
    /// </summary>
    static class Program
    {
        //Declaración de variables de error del sistema
        public enum Err
        {
            /// <summary>
            /// Codes are grouped by tens: 10s incubator, 20s bootloader, 30s firmware file, 50s
            /// flash, 60s clock, and 90 and up for parameter, library, port and exit failures.
            /// </summary>
            OK = 0,								// Se completó el programa con exito

            INCUBATOR_NOT_FOUND_ERROR = 10, 	// La incubadora no existe
            INCUBATOR_NOT_RESPONSE = 11,		// No hay respuesta de la incubadora

            BOOTLOADER_STARTING_ERROR = 20, 	// Error en la carga del bootloader

            FIRMWARE_FILE_FORMAT_ERROR = 30, 	// Error en el formato del archivo
            FIRMWARE_LINE_HEADER_ERROR = 31, 	// Error el formato d la linea
            FIRMWARE_FLASH_ADDRESS_ERROR = 32,	// Error en la dirección
            FIRMWARE_FLASH_DATA_TYPE_ERROR = 33,// Error en el codigo del dato
            FIRMWARE_FLASH_DATA_ERROR = 34,		// Error de lectura de los datos
            FIRMWARE_SEGMENT_ERROR = 35,		// Error de desplazamiendo del segmento 
            FIRMWARE_CRC_ERROR = 36,
            FIRMWARE_CRC_MISMATCH = 37,

            FLASH_MEMORY_ERASE_ERROR = 50,		// Falla en el borrado de la memoria flash
            FLASH_MEMORY_WRITE_ERROR = 51,		// Falla en escritura de la memoria flash
            FLASH_MEMORY_VERIFICATION_ERROR = 52,// No hay respuesta de la ROM a la orden de verificación
            FLASH_MEMORY_VERIFICATION_FAIL = 53,// El resuldado de la verificación es distinto de 0

            CLOCK_SYNCHRONIZATION_FAIL = 60,	// Falla en la sincronización del incubador con la aplicación
            CLOCK_SETTING_FAIL = 61,			// Falla en la configuración del reloj del incubador

            PARAMETER_ERROR = 90,				// No se porporciono el puerto correspondiente
            DLL_ERROR = 96,						// Error en DLL
            PORT_FINDING_ERROR = 97,			// Error de puerto
            PORT_CLOSING_ERROR = 98,			// Error al cerrar el puerto
            REBOOT_EROR = 99,					// Error al reiniciar
            UNEXPECTED_EXIT = 100,				// Salida inesperada
        }
        //Declaración de variable logPath
        public static string logPath;
        //Declaración de la version del sistema
        public static string version = "1.0";

        /// <summary>
        /// Windows Forms needs a single-threaded apartment. Before the window opens, Main creates
        /// the Logs folder and one log file per day, both relative to the working directory. The
        /// '/' in the short date is replaced because a file name cannot contain it; other culture
        /// separators pass through unchanged.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            //Darle a logPath la dirección de la carpeta donde se guardaran los logs 
            logPath = Path.Combine("Logs", "MiniProLogger " + DateTime.Now.ToShortDateString().Replace('/', '-') + ".dat");
            //Revisará  que exista la dirección especificada 
            if (!Directory.Exists("Logs"))
            {
                //Sino, La direccion se creara
                Directory.CreateDirectory("Logs");
            }
            //Revisara si el archivo dat para la informacion de logs existe
            if (!File.Exists(logPath))
            {
                //sino, el archivo se creara
                File.Create(logPath).Close();
            }

            //Usara el metodo para poner los logger de la interface grafica
            Logger("\n ###########################################################################");
            // Logger swallows every exception, so a log that cannot be written never stops
            // startup. Each message costs two appends: the timestamp, then the text.
            Logger("Seltator® MINIPRO Diagnostic Utility v" + version);

            
            //Creacion de la ventana de la aplicación 
            Application.EnableVisualStyles();
            // This must run before any window is created, or it throws InvalidOperationException.
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new ConfigurarMiniPro() { Text = "Diagnostic Utility v." + version});
        }


        //Sirve para ingresar un registro en el archvio dat de los logs

        public static void Logger(string message)
        {
            //Intentar
            try
            {
                
                //Agregar informacion sobre la fecha y hora 
                File.AppendAllText(logPath, DateTime.Now.ToString() + "\t");
                //Agregar descripcion de la interface grafica
                File.AppendAllText(logPath, message + Environment.NewLine);
            }
                //Captura cualquier excepción y la ignora
            catch (Exception )
            {
                
                
            }
        }
    }

    //Códigos de error devueltos por la carga de firmware
    public enum Err
    {
        /// <summary>
        /// TexasDFU is declared outside Program, so the Err it returns is this enum, not
        /// Program.Err. Keep every number identical in both enums.
        /// </summary>
        OK = 0,
        INCUBATOR_NOT_FOUND_ERROR = 10,
        INCUBATOR_NOT_RESPONSE = 11,
        BOOTLOADER_STARTING_ERROR = 20,
        FIRMWARE_FILE_FORMAT_ERROR = 30,
        FIRMWARE_LINE_HEADER_ERROR = 31,
        FIRMWARE_FLASH_ADDRESS_ERROR = 32,
        FIRMWARE_FLASH_DATA_TYPE_ERROR = 33,
        FIRMWARE_FLASH_DATA_ERROR = 34,
        FIRMWARE_SEGMENT_ERROR = 35,
        FIRMWARE_CRC_ERROR = 36,
        FIRMWARE_CRC_MISMATCH = 37,
        FLASH_MEMORY_ERASE_ERROR = 50,
        FLASH_MEMORY_WRITE_ERROR = 51,
        FLASH_MEMORY_VERIFICATION_ERROR = 52,
        FLASH_MEMORY_VERIFICATION_FAIL = 53,
        CLOCK_SYNCHRONIZATION_FAIL = 60,
        CLOCK_SETTING_FAIL = 61,
        PARAMETER_ERROR = 90,
        DLL_ERROR = 96,
        PORT_FINDING_ERROR = 97,
        PORT_CLOSING_ERROR = 98,
        REBOOT_EROR = 99,
        UNEXPECTED_EXIT = 100,
    }
}
