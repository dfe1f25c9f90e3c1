using System;
using System.Windows.Forms;

namespace ConfiguraMiniPro
{
    //Ventana principal de la aplicación para cargar firmware al miniPRO
    public class ConfigurarMiniPro : Form
    {
        //Declaración de variables

        //Objeto TexasDFU para la comunicación con la incubadora
        private TexasDFU dfu;
        //Botón para cargar el firmware
        private Button botonCargar;
        //Etiqueta para mostrar el resultado
        private Label etiquetaResultado;

        //Constructor de la ventana
        public ConfigurarMiniPro()
        {
            dfu = new TexasDFU();
            //Creación del botón
            botonCargar = new Button() { Text = "Cargar firmware", Left = 20, Top = 20, Width = 150 };
            botonCargar.Click += botonCargar_Click;
            //Creación de la etiqueta
            etiquetaResultado = new Label() { Left = 20, Top = 60, Width = 300 };
            Controls.Add(botonCargar);
            Controls.Add(etiquetaResultado);
        }

        //Metodo del botón, pide el archivo de firmware y lo carga
        private void botonCargar_Click(object sender, EventArgs e)
        {
            OpenFileDialog dialogo = new OpenFileDialog() { Filter = "Firmware (*.bin)|*.bin" };
            //Si se cancela no se hace nada
            if (dialogo.ShowDialog() != DialogResult.OK)
            {
                return;
            }
            Err resultado = CargarFirmware(dialogo.FileName);
            //Muestra el resultado con su nombre y número
            etiquetaResultado.Text = resultado + " (" + (int)resultado + ")";
            Program.Logger("Firmware " + dialogo.FileName + ": " + etiquetaResultado.Text);
        }

        //Metodo para cargar el firmware en la incubadora
        public Err CargarFirmware(string nombre)
        {
            //Revisa que la libreria "lmdfu.dll" se inicie
            try
            {
                if (dfu.__LMDFUInit() != 0)
                {
                    return (Err.DLL_ERROR);
                }
            }
            catch (DllNotFoundException)
            {
                return (Err.DLL_ERROR);
            }
            //Abre el dispositivo DFU de la incubadora
            if (dfu.__LMDFUDeviceOpenCustomized(dfu.iDevIndex, ref dfu.psDevInfo, ref dfu.lmdfuHandle, 0x1CBE, 0xFF, null) != 0)
            {
                return (Err.INCUBATOR_NOT_FOUND_ERROR);
            }
            //Si no se pueden leer los parametros, la incubadora no responde
            Err resultado = Err.INCUBATOR_NOT_RESPONSE;
            try
            {
                //Lee los parametros de la memoria flash, la borra y descarga la imagen
                if (dfu.__LMDFUParamsGet(dfu.lmdfuHandle, ref dfu.pDFU) == 0)
                {
                    resultado = dfu.ClearFlash(dfu.lmdfuHandle, ref dfu.pDFU);
                    if (resultado == Err.OK)
                    {
                        resultado = dfu.DownloadImage(dfu.lmdfuHandle, ref dfu.pDFU, ref nombre);
                    }
                }
            }
            finally
            {
                //Cierra el dispositivo con reinicio para que arranque el nuevo firmware
                if (dfu.__LMDFUDeviceClose(dfu.lmdfuHandle, true) != 0 && resultado == Err.OK)
                {
                    resultado = Err.REBOOT_EROR;
                }
            }
            return (resultado);
        }
    }
}
