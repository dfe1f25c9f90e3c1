using System;
using System.Runtime.InteropServices;
using System.IO.Ports;
using System.IO;
using System.Windows.Forms;

namespace ConfiguraMiniPro
{
    //Estructura para la informacion de parametros del dispositivo
	public struct tLMDFUParams
	{
		/// <summary>
		/// This struct is passed by ref to LMDFUParamsGet, which fills it by position, so field
		/// order and sizes must stay as they are.
		/// </summary>
		public UInt16 usFlashBlockSize; //Tamaño del bloque
		public UInt16 usNumFlashBlocks;  //Número de bloques
		/// <summary>
		/// ClearFlash erases from ulAppStartAddr up to this address.
		/// </summary>
		public UInt32 ulFlashTop;        //Espacio en la memoria flash *Dirección que define el espacio total  
		public UInt32 ulAppStartAddr;     //Inicio de la dirección su valor es 0

	};
    //Estructura para la informacion del dispositivo, LMDFUDeviceOpen la llena por posición
    public struct tLMDFUDeviceInfo
    {
        public UInt16 usVID;
        public UInt16 usPID;
        public UInt16 usDevice;
        public UInt16 usDetachTimeOut;
        public UInt16 usTransferSize;
        public byte ucDFUAttributes;
        public byte ucManufacturerString;
        public byte ucProductString;
        public byte ucSerialString;
        public byte ucDFUInterfaceString;
        [MarshalAs(UnmanagedType.I1)]
        public bool bSupportsStellarisExtensions;
        [MarshalAs(UnmanagedType.I1)]
        public bool bDFUMode;
        public UInt32 ulPartNumber;
        public sbyte cRevisionMajor;
        public sbyte cRevisionMinor;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 10)]
        public string pcPartNumber;
    };
    //Códigos de error devueltos por la libreria "lmdfu.dll"
    public enum tLMDFUErr
    {
        DFU_OK = 0,
        DFU_ERR_CANT_VERIFY = -13,
        DFU_ERR_VERIFY_FAIL = -14,
    };
    //Estructura para el GUID
    public struct _GUID
    {
        public UInt32 Data1;
        public UInt16 Data2;
        public UInt16 Data3;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] Data4;

    };

    //clase Texas DFU para cargar firmware
    public class TexasDFU
    {
        //Declaración de variables

        //Coordenadas de WMCopyData
        private uint g_ulAddress;
        /// <summary>
        /// ClearFlash and DownloadImage share this field, and each call overwrites it, so it holds
        /// only the length from the last operation.
        /// </summary>
        private uint g_ulLength;
        //Puerto serial
        public  SerialPort _serialPort;
        //Índice de dispositivo
        public int iDevIndex;
        //Coordenadas de tLMDFUDeviceInfo
        public tLMDFUDeviceInfo psDevInfo;
        //Coordenadas de LMDFUDeviceOpen
        public IntPtr lmdfuHandle;
        //Estructura de parametros de dispositivo
        public tLMDFUParams pDFU;

        //Metodos de C++ que se importara al programa desde la libreria "lmdfu.dll" para poder usar 

        [DllImport("lmdfu.dll", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
        private static extern int LMDFUInit();

        /// <summary>
        /// Each CallingConvention must match how the library exports that function. Here Init and
        /// Close are declared Cdecl and the rest StdCall, and a mismatch unbalances the stack on
        /// return.
        /// </summary>
        [DllImport("lmdfu.dll", CallingConvention = CallingConvention.StdCall, ExactSpelling = true)]
        private static extern int LMDFUDeviceOpen(int iDeviceIndex, ref tLMDFUDeviceInfo psDevInfo, ref IntPtr phHandle);

        [DllImport("lmdfu.dll", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
        private static extern int LMDFUDeviceClose(IntPtr hHandle, bool bReset);

        [DllImport("lmdfu.dll", CallingConvention = CallingConvention.StdCall, ExactSpelling = true)]
        private static extern int LMDFUDeviceOpenCustomized(Int32 iDeviceIndex, ref tLMDFUDeviceInfo psDevInfo, ref IntPtr phHandle, UInt16 dfu_vid, UInt16 dfu_pid, ref _GUID dfu_guid);

        [DllImport("lmdfu.dll", CallingConvention = CallingConvention.StdCall, ExactSpelling = true)]
        private static extern int LMDFUParamsGet(IntPtr phHandle, ref tLMDFUParams psParams);

        [DllImport("lmdfu.dll", CallingConvention = CallingConvention.StdCall, ExactSpelling = true)]
        private static extern int LMDFUModeSwitch(IntPtr phHandle);

        [DllImport("lmdfu.dll", CallingConvention = CallingConvention.StdCall, ExactSpelling = true)]
        private static extern int LMDFUErase(IntPtr phHandle, UInt32 ulStartAddr, UInt32 ulEraseLen, bool bVerify, int hwndNotify);

        [DllImport("lmdfu.dll", CallingConvention = CallingConvention.StdCall, ExactSpelling = true)]
        private static extern int LMDFUIsValidImage(IntPtr phHandle, byte[] pcDFUImage, UInt32 ulImageLen, bool pbTivaFormat);

        [DllImport("lmdfu.dll", CallingConvention = CallingConvention.StdCall, ExactSpelling = true)]
        private static extern int LMDFUDownloadBin(IntPtr phHandle, byte[] pcBinaryImage, UInt32 ulImageLen, UInt32 ulStartAddr, bool bVerify, int hwndNotify);

        //Constructor de TexasDFU
        public TexasDFU()
        {
            iDevIndex = 0;
            psDevInfo = new tLMDFUDeviceInfo();
            lmdfuHandle = new IntPtr();
            pDFU = new tLMDFUParams();
            //Inicialización del objeto serialport con los parametros de 9600 y 8 bits 
            _serialPort = new SerialPort();
            // The link is 9600 baud, 8 data bits, no parity and one stop bit. The port name stays
            // at the SerialPort default here.
            _serialPort.BaudRate = 9600;
            _serialPort.DataBits = 8;
            _serialPort.Parity = Parity.None;
            _serialPort.StopBits = StopBits.One;
            // ReadLine stops at a carriage return instead of the default line feed.
            _serialPort.NewLine = "\r";
            // A read throws TimeoutException if no data arrives within 100 ms.
            _serialPort.ReadTimeout = 100;
        }

        //Metodo para borrar la memoria flash 
        public Err ClearFlash(IntPtr hHandle, ref tLMDFUParams psDFU)
        {
            //Asignación en la variable de la dierección del inicio de la aplicación
            g_ulAddress = psDFU.ulAppStartAddr;

            // The erase covers every byte from the application start to the top of flash. For
            // example, start 0x2800 and top 0x40000 give a length of 0x3D800. Both values are
            // uint, so a top below the start wraps to a huge length instead of going negative. The
            // erase runs with verify on, and any nonzero result becomes FLASH_MEMORY_ERASE_ERROR.
            g_ulLength = psDFU.ulFlashTop - psDFU.ulAppStartAddr;
            //Revisa si se puede borran el tamaño señalado en la memoria flash
            if (LMDFUErase(hHandle, g_ulAddress, g_ulLength, true /*verify*/, 0) != 0)
            {
                //De no ser así manda este Err
                return (Err.FLASH_MEMORY_ERASE_ERROR);
            }
            //De lo contrario mande este Err
            return (Err.OK);

        }

        //Metodo para cargar firmware al miniPRO
        public Err DownloadImage(IntPtr hHandle, ref tLMDFUParams psDFU, ref string nombre)
        {
            
            // The image is written at the same start address ClearFlash erases from.
            g_ulAddress = psDFU.ulAppStartAddr;
            BinaryReader myreader = new BinaryReader(new FileStream(nombre, FileMode.Open, FileAccess.Read));
            tLMDFUErr error;
            // The whole file is read into memory, and its length is cast to int for ReadBytes, so
            // files must stay under 2 GB. An empty file sends a zero-length image.
            uint longitudTotalFirmware = ((uint)(new FileInfo(nombre).Length));

            byte[] bytes = myreader.ReadBytes((int)longitudTotalFirmware);
            // The reader is closed before the download, so the file is not held open during the
            // transfer.
            myreader.Close();
            g_ulLength = longitudTotalFirmware;
            //Asignación en la variable la cantidad de error de la operación DLL
            error = (tLMDFUErr)LMDFUDownloadBin(hHandle, bytes, g_ulLength, g_ulAddress, false /*!verify*/, 0);
            //En los proximos clicos, revisa el valor de la variable error
            if (error == tLMDFUErr.DFU_ERR_VERIFY_FAIL)
            {
                return (Err.FLASH_MEMORY_VERIFICATION_FAIL);
            }
            if (error == tLMDFUErr.DFU_ERR_CANT_VERIFY)
            {
                return (Err.FLASH_MEMORY_VERIFICATION_ERROR);
            }
            // The two verify codes are tested first. Any other nonzero code falls through to
            // FLASH_MEMORY_WRITE_ERROR, so new specific checks must go above this one.
            if (error != tLMDFUErr.DFU_OK)
            {
                return (Err.FLASH_MEMORY_WRITE_ERROR);
            }
            
            return (Err.OK);
        }

        //Metodo  __LMDFUInit de implimentación de LMDFUInit
        public int __LMDFUInit()
        {
            // These public wrappers pass straight through to the imports and return the library's
            // raw int result, not an Err.
            return LMDFUInit();
        }
        //Metodo __LMDFUModeSwitch de implimentación de __LMDFUModeSwitch
        public int __LMDFUModeSwitch(IntPtr phHandle)
        {
            return (LMDFUModeSwitch(phHandle));
        }
        //Metodo __LMDFUDeviceOpenCustomized de implimentación de __LMDFUDeviceOpenCustomized
        public int __LMDFUDeviceOpenCustomized(int iDeviceIndex, ref tLMDFUDeviceInfo psDevInfo, ref IntPtr phHandle, UInt16 dfu_vid, UInt16 dfu_pid, string dfu_guid)
        {
            //Creación de una estructura de tipo _GUID
            _GUID g;
            //Le asigna a cada campo de la estructura un dato en Hexadecimal
            g.Data1 = 0xD17C772B;
            g.Data2 = 0xAF45;
            g.Data3 = 0x4041;
            //En un arreglo de byte se le asigna los 8 bits que faltan
            // Data4 carries the last eight bytes of the GUID, in order.
            g.Data4 = new byte[] { 0x99, 0x79, 0xAA, 0xFE, 0x96, 0xBF, 0x63, 0x98 };
           
            return (LMDFUDeviceOpenCustomized(0,
                                     ref psDevInfo,
                                     ref phHandle,
                                     0x1CBE,
                                     0xFF, ref g));

        }
        //Metodo __LMDFUErase de implimentación de __LMDFUErase
        public int __LMDFUErase(IntPtr phHandle, UInt32 ulStartAddr, UInt32 ulEraseLen, bool bVerify, int hwndNotify)
        {
            return (LMDFUErase(phHandle, ulStartAddr, ulEraseLen, bVerify, hwndNotify));
        }
        //Metodo __LMDFUDeviceOpen de implimentación de __LMDFUDeviceOpen 
        public int __LMDFUDeviceOpen(int iDeviceIndex, ref tLMDFUDeviceInfo psDevInfo, ref IntPtr phHandle)
        {
            return (LMDFUDeviceOpen(iDeviceIndex, ref psDevInfo, ref phHandle));
        }
        //Metodo __LMDFUDeviceClose de implimentación de __LMDFUDeviceClose
        public int __LMDFUDeviceClose(IntPtr hHandle, bool bReset)
        {
            return (LMDFUDeviceClose(hHandle, bReset));
        }
        //Metodo __LMDFUParamsGet de implimentación de __LMDFUParamsGet
        public int __LMDFUParamsGet(IntPtr phHandle, ref tLMDFUParams psParams)
        {
            return (LMDFUParamsGet(phHandle, ref psParams));
        }
        //Metodo __LMDFUDownloadBin de implimentación de __LMDFUDownloadBin
        public int __LMDFUDownloadBin(IntPtr phHandle, byte[] pcBinaryImage, uint ulImageLen, uint ulStartAddr, bool bVerify, int hwndNotify)
        {
            return (LMDFUDownloadBin(phHandle, pcBinaryImage, ulImageLen, ulStartAddr, bVerify, hwndNotify));
        }
        //Metodo __LMDFUIsValidImage de implimentación de LMDFUIsValidImage
        public int __LMDFUIsValidImage(IntPtr phHandle, ref byte[] pcDFUImage, UInt32 ulImageLen, bool pbTivaFormat)
        {

            return (LMDFUIsValidImage(phHandle, pcDFUImage, ulImageLen, pbTivaFormat));
        }
    };
}
