using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace Ftdi
{
    /// <summary>
    /// Wraps one device handle. Open starts a background reader that raises DataReiceved, so Close
    /// should be called to stop that thread and release the handle.
    /// </summary>
    public class FtdiDevice
    {
        /// <summary>
        /// LIST_* values are for device listing. OPEN_* values select how FT_OpenEx reads its
        /// string argument.
        /// </summary>
        [Flags]
        private enum FLAGS :  uint
        {
            LIST_NUMBER_ONLY  = 0x80000000U,
            LIST_BY_INDEX     = 0x40000000U,
            LIST_ALL          = 0x20000000U,

            /* Flags for FT_OpenEx */
            OPEN_BY_SERIAL_NUMBER  = 0x00000001U,
            OPEN_BY_DESCRIPTION    = 0x00000002U,
            OPEN_BY_LOCATION       = 0x00000004U
        }

        /// <summary>
        /// Numbered from 0 in declaration order, so the order must match the status codes the
        /// native driver returns. Inserting or reordering members misreads every error.
        /// </summary>
        private enum STATUS : uint
        {
            OK = 0,
            INVALID_HANDLE,
            DEVICE_NOT_FOUND,
            DEVICE_NOT_OPENED,
            IO_ERROR,
            INSUFFICIENT_RESOURCES,
            INVALID_PARAMETER,
            INVALID_BAUD_RATE,
            DEVICE_NOT_OPENED_FOR_ERASE,
            DEVICE_NOT_OPENED_FOR_WRITE,
            FAILED_TO_WRITE_DEVICE,
            EEPROM_READ_FAILED,
            EEPROM_WRITE_FAILED,
            EEPROM_ERASE_FAILED,
            EEPROM_NOT_PRESENT,
            EEPROM_NOT_PROGRAMMED,
            INVALID_ARGS,
            NOT_SUPPORTED,
            OTHER_ERROR,
        }

        /// <summary>
        /// Also numbered in declaration order, so members must stay in the driver's order.
        /// </summary>
        private enum FT_DEVICE :  uint
        {
                FT_DEVICE_BM,
                FT_DEVICE_AM,
                FT_DEVICE_100AX,
                FT_DEVICE_UNKNOWN,
                FT_DEVICE_2232C,
                FT_DEVICE_232R
        }

        /// <summary>
        /// RXCHAR asks the driver to signal the event handle when bytes arrive.
        /// </summary>
        private enum EVENT : uint
        {
            RXCHAR = 0x00000001,
            MODEM_STATUS = 0x00000002,
        }

        /// <summary>
        /// Values can be combined, as Reset does with RX | TX.
        /// </summary>
        [Flags]
        public enum PURGE : byte
        {
            RX = 1,
            TX = 2,
        }

        [DllImport("FTD2XX.dll")]
        private static extern STATUS FT_Open(int deviceNumber,
           out IntPtr ftHandle);
        [DllImport("FTD2XX.dll")]
        private static extern STATUS FT_OpenEx(string pvArg1, FLAGS dwFlags,
            out IntPtr ftHandle);
        [DllImport("FTD2XX.dll")]
        private static extern STATUS FT_GetDeviceInfo(IntPtr ftHandle, 
            out FT_DEVICE pftType, out uint lpdwID, 
            byte[] pcSerialNumber, byte[] pcDescription, 
            IntPtr pvDummy);
        [DllImport("FTD2XX.dll")]
        private static extern STATUS FT_Close(IntPtr ftHandle);
        [DllImport("FTD2XX.dll")]
        private static extern STATUS FT_Write(IntPtr ftHandle, 
            byte[] lpBuffer, int dwBytesToWrite, out int lpdwBytesWritten);
        [DllImport("FTD2XX.dll")]
        private static extern STATUS FT_Read(IntPtr ftHandle,
            byte[] lpBuffer, int nBufferSize, out int lpBytesReturned);
        [DllImport("FTD2XX.dll")]
        private static extern STATUS FT_GetQueueStatus(IntPtr ftHandle, out int lpdwAmountInRxQueue);
        [DllImport("FTD2XX.dll")]
        private static extern STATUS FT_SetUSBParameters(IntPtr ftHandle, uint ulInTransferSize, int ulOutTransferSize);
        [DllImport("FTD2XX.dll")]
        private static extern STATUS FT_ResetDevice(IntPtr ftHandle);
        [DllImport("FTD2XX.dll")]
        private static extern STATUS FT_Purge(IntPtr ftHandle, PURGE Mask);
        [DllImport("FTD2XX.dll")]
        private static extern STATUS FT_SetEventNotification(IntPtr ftHandle, EVENT mask, IntPtr Param);

        /// <summary>
        /// Starts unsignalled. The driver sets it on received data, and it resets itself after
        /// releasing one WaitOne.
        /// </summary>
        private AutoResetEvent rxEvent = new AutoResetEvent(false);
        private Thread readVlakno;
        /// <summary>
        /// Held by Read and by the reader thread while they read, so the reader takes none of the
        /// bytes that Read waits for.
        /// </summary>
        private readonly object readLock = new object();
        private IntPtr ftHandle;
        private bool isOpen;

        #region Properties
        public bool IsOpen
        {
            get { return isOpen; }
        }
        #endregion

        #region Public method
        public void Open(string serialNumber)
        {
            // On success the driver writes the handle into ftHandle, which every later call uses.
            STATUS statusOpen = FT_OpenEx(serialNumber, FLAGS.OPEN_BY_SERIAL_NUMBER, out ftHandle);

            if (statusOpen != STATUS.OK)
            {
                throw new UnauthorizedAccessException("K obvodu FTDI se nelze připojit");
            }

            // Must be set before Init, because CreateReadingVlakno only starts the reader when
            // isOpen is true.
            isOpen = true;
            Init();
        }

        public void Open(int number)
        {
            STATUS statusOpen = FT_Open(number, out ftHandle);

            if (statusOpen != STATUS.OK)
            {
                throw new UnauthorizedAccessException("K obvodu FTDI se nelze připojit");
            }

            isOpen = true;
            Init();
        }

        /// <summary>
        /// Inicializace automatického čtecího vlákna. Toto vlákno obasluhuje přerušení od FTDI
        /// chipu a následně spouští událost kterou vyvolávají device class
        /// </summary>
        private void Init()
        {
            // Reset purges both buffers before the reader starts, so stale bytes are never
            // delivered through DataReiceved.
            Reset();
            CreateReadingVlakno();
        }

        public void Reset()
        {
            // Throws on failure, and the buffers are then left unpurged.
            STATUS status = FT_ResetDevice(ftHandle);
            if (status != STATUS.OK)
            {
                throw new FtdiException("FT_ResetDevice() failed");
            }
            // Clears data queued in both directions after the device reset.
            PurgeBuffer(PURGE.RX | PURGE.TX);
        }

        public void Close()
        {
            // Stops the reader before the handle is closed, so it no longer uses that handle. There
            // is none when Init failed in Open.
            if (readVlakno != null)
            {
                readVlakno.Abort();
            }
            STATUS statusClose = FT_Close(ftHandle);
            
            if (statusClose != STATUS.OK)
            {
                throw new FtdiException("FT_Close() failed");
            }
            isOpen = false;
        }

        private void PurgeBuffer(PURGE mask)
        {
            STATUS statusPurge = FT_Purge(ftHandle, mask);
            if (statusPurge != STATUS.OK)
            {
                throw new FtdiException("FT_Purge() failed");
            }
        }

        public void Write(byte[] data)
        {
            int bytesWritten;
            // A null data array throws NullReferenceException at data.Length before the driver is
            // called.
            STATUS status = FT_Write(ftHandle, data, data.Length, out bytesWritten);

            // A partial write counts as failure, so callers never see a short write without an
            // exception.
            if (status != STATUS.OK || data.Length != bytesWritten)
            {
                throw new FtdiException("FT_Write() failed");
            }
        }

        /// <summary>
        /// Metoda pro čtení v blokovacím módu- pokud jsou data na chipu, tak funkce vrací
        /// ihned, v opačném případě se čeká v metodě, dokud nejsou data přečtena
        /// </summary>
        /// <param name="bytesToRead"></param>
        /// <param name="readBytes"></param>
        public void Read(int bytesToRead, out byte[] readBytes)
        {
            int bytesReaded;
            // The buffer is exactly the requested size. A read returning fewer bytes throws
            // instead of returning a partial array.
            byte[] bytes = new byte[bytesToRead];
            STATUS status;
            lock (readLock)
            {
                status = FT_Read(ftHandle, bytes, bytesToRead, out bytesReaded);
            }

            if (status != STATUS.OK || bytesReaded != bytesToRead)
            {
                throw new FtdiException("FT_Read() failed");
            }
            readBytes = bytes;
        }

        /// <summary>
        /// Vrací informaci,kolik znaků je v read bufferu obvodu FTDI,
        /// význam je takový, že kolik bytů je připraveno se přečíst z obvodu FTDI,
        /// z těchto důvodu se přikládá jako vhodné u blokovaného čtení - pokud bude 
        /// na obvod přivedeno více bytů, nežli je vstupní buffer
        /// </summary>
        /// <returns></returns>
        public int GetQueueStatus()
        {
            int queueCount;
            STATUS status = FT_GetQueueStatus(ftHandle, out queueCount);

            if (status != STATUS.OK)
            {
                throw new FtdiException("FT_GetQueueStatus() failed");
            }

            return queueCount;
        }
        #endregion

        #region Čtení asynchroní

        //
        // Vyzvání událostí
        //
        public delegate void DataReicevedEventHandler(DataReicevedEventArgs e);

        /// <summary>
        /// Událost je vyvolávána stavem FTDI chipu- dochází k vyvolání přerušení a následně 
        /// k vyvolání události- příjmu dat
        /// </summary>
        public event DataReicevedEventHandler DataReiceved;

        /// <summary>
        /// Tato funkce umí vyčíst asynchroní data.Tato metoda obasluje
        /// konfigurační funkci FTDI pro driver v příslušných funkcích
        /// </summary>
        public void ReadVlaknoFunkce()
        {
            // Loops until the thread is aborted. Any other exception, including FtdiException from
            // a failed read or one thrown by a handler, ends the thread alone: were it to escape the
            // thread, it would end the process.
            try
            {
                while (true)
                {
                    int queueCount = GetQueueStatus();
                    int bytesReaded;
                    STATUS status;

                    // kontrola spotřebování bufferu, pokud nastane, tak čekáme, než jsou data
                    // vyčtena z read bufferu funkcí Read()
                    if (queueCount == 0)
                    {
                        // Blocks until the driver signals RXCHAR, so an idle reader uses no CPU.
                        rxEvent.WaitOne();
                    }

                    // Reads exactly what is queued. For example, 5 bytes queued gives a 5-byte
                    // array. The count is taken again under readLock, after the wake-up and as Read
                    // may have taken bytes. If it is 0, a zero-length array is read and passed to
                    // handlers.
                    byte[] vstup;
                    lock (readLock)
                    {
                        queueCount = GetQueueStatus();
                        vstup = new byte[queueCount];
                        status = FT_Read(ftHandle, vstup, queueCount, out bytesReaded);
                    }

                    if (status != STATUS.OK || bytesReaded != queueCount)
                    {
                        throw new FtdiException("ReadVlakno - FT_Read() failed, bytuReturned != bytuReiceved");
                    }

                    if (DataReiceved != null)
                    {
                        // Handlers run on the reader thread, not on the thread that opened the
                        // device.
                        DataReiceved(new DataReicevedEventArgs(vstup));
                    }
                }
            }
            catch(ThreadAbortException)
            {}
            catch(Exception)
            {}
        }

        private void CreateReadingVlakno()
        {
            if (isOpen)
            {
                readVlakno = new Thread(ReadVlaknoFunkce);
                // Does not keep the process alive when it ends without Close.
                readVlakno.IsBackground = true;

                // Registers the event handle before the thread starts, so no arrival is missed
                // between start and registration.
                STATUS statusEvent = FT_SetEventNotification(ftHandle, EVENT.RXCHAR, rxEvent.SafeWaitHandle.DangerousGetHandle());

                if (statusEvent != STATUS.OK)
                {
                    throw new FtdiException("FT_SetEventNotification() failed");
                }

                // Started only after registration succeeded. On failure, the exception leaves the
                // thread object created but never started.
                readVlakno.Start();
            }
        }
        #endregion
    }
}
