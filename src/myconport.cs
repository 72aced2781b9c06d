using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.Timers;
using System.Windows.Forms;

namespace ComInterfaceForLorbenor
{
    /// <summary>
    /// Wraps one Win32 serial handle opened through CreateFile, configured through the comm API and
    /// read and written synchronously.
    /// </summary>
    public class myconport
    {
        //串口com口列表
        HandleList portList = new HandleList();

        public myconport()
        {
        }

        #region 独立函数
        /// <summary>
        /// The field order and widths must match the Win32 OVERLAPPED layout, because the struct is
        /// handed to native code.
        /// </summary>
        internal struct OVERLAPPED
        {
            public int Internal;
            public int InternalHigh;
            public int Offset;
            public int OffsetHigh;
            public int hEvent;
        }

        [DllImport("Kernel32.dll")]
        private static extern bool GetOverlappedResult(int hHandle, OVERLAPPED ol, ref int numb, bool wait);

        [DllImport("Kernel32.dll")]
        private static extern Int64 WaitForSingleObject(int hHandle, int dwMilliseconds);

        [DllImport("kernel32")]
        private static extern bool ClearCommError(int hFile, ref int lpErrors, ref COMSTAT lpStat);

        /// <summary>
        /// The field order must match the Win32 COMMPROP layout that GetCommProperties fills in;
        /// reordering or resizing any field shifts every later value.
        /// </summary>
        internal struct COMMPROP
        {
            // Packet Length
            internal ushort wPacketLength;
            // Packet Version
            internal ushort wPacketVersion;
            internal uint dwServiceMask;
            // uses to align the structure correctly
            internal uint dwReserved1;
            // Max Tx Queue
            internal uint dwMaxTxQueue;
            //Max Rx Queue
            internal uint dwMaxRxQueue;
            //max baud supported
            internal uint dwMaxBaud;
            internal uint dwProvSubType;
            internal uint dwProvCapabilities;
            internal uint dwSettableParams;
            // Bits of rate are or'ed together
            internal uint dwSettableBaud;
            // databits are or'ed together (5,6,7,8)
            internal ushort wSettableData;
            // Or together parity and stopbits supplied.
            internal ushort wSettableStopParity;
            // tx queue size
            internal uint dwCurrentTxQueue;
            // rx queue size
            internal uint dwCurrentRxQueue;
            internal uint dwProvSpec1;
            internal uint dwProvSpec2;
            internal byte wcProvChar;

        }
        [DllImport("kernel32.dll")]
        internal static extern bool GetCommProperties(
            IntPtr hFile,                   // Handle to communications device
            out COMMPROP cp                 // Buffer to receive configuration data
        );

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        private static extern Int32 CreateEvent(
         IntPtr SecurityAttributes,
         bool bManualReset,
         bool bInitialState,
         string lpName
         );

        // 系统API，用于打开串口
        [DllImport("kernel32.dll")]
        private static extern Int32 CreateFile(string lpFileName, // Specifies the name of the serial port such as "COM1"
                uint dwDesiredAccess,     // must have both read and write access to the port(GENERIC_READ | GENERIC_WRITE)              
                Int32 dwShareMode,        // must be 0- no sharing 
                Int32 lpSecurityAttributes,  // must be 0
                Int32 dwCreationDisposition, // must be OPEN_EXISTING
                uint dwFlagsAndAttributes,
                Int32 hTemplateFile        // must be 0  
        );

        // 系统API，用于取得串口设备控制块
        [DllImport("kernel32.dll")]
        private static extern bool GetCommState(Int32 hFile,   // Handle to communications device
                ref DCB lpDCB    // Device-control block
        );

        // Bulid DCB swith from string",such as 9600,N,8,1  
        [DllImport("kernel32.dll")]
        private static extern bool BuildCommDCB(string lpDef,              // Device-control string
                ref DCB lpDCB              // Device-control block
        );

        //系统API，用于设置串口DCB块
        [DllImport("kernel32.dll")]
        private static extern bool SetCommState(Int32 hFile, ref DCB lpDCB);

        // 系统API，用于获取串口超时集合
        [DllImport("kernel32.dll")]
        private static extern bool GetCommTimeouts(Int32 hFile,                            // handle to comm device
                ref COMMTIMEOUTS lpCommTimeouts             // time-out values
        );

        //系统API，用于设置串口超时集合
        [DllImport("kernel32.dll")]
        private static extern bool SetCommTimeouts(Int32 hFile,                            // communications device handle
                ref COMMTIMEOUTS lpCommTimeouts            // time-out values
        );

        // This structure is used by the GetCommTimeouts and SetCommTimeouts
        // functions to retrieve and set the time-out parameters for
        // a communications device.

        // The parameters determine the behavior of ReadFile, WriteFile,
        // ReadFileEx, and WriteFileEx operations on the device.

        private struct COMMTIMEOUTS
        {
            /// <summary>
            /// The field order must match Win32 COMMTIMEOUTS. All values are in milliseconds.
            /// </summary>
            public int ReadIntervalTimeout;
            public int ReadTotalTimeoutMultiplier;
            public int ReadTotalTimeoutConstant;
            public int WriteTotalTimeoutMultiplier;
            public int WriteTotalTimeoutConstant;
        }

        // 串口状态，用于ClearCommError
        private struct COMSTAT
        {
            /// <summary>
            /// Only cbInQue is read, in ByteNum; the other fields exist to keep the native layout.
            /// </summary>
            public int cbOutQue;
            public int cbInQue;
            public int fReserved;
            public int fTxim;
            public int fEof;
            public int fXoffSent;
            public int fXoffHold;
            public int fRlsdHold;
            public int fDsrHold;
            public int fCtsHold;
        }

        // Device Control Block Strucutre 
        // The DCB structure defines the control setting for serial communications device

        internal struct DCB
        {
            /// <summary>
            /// DCBlength must hold the marshalled size before GetCommState is called, and the field
            /// order must match the native DCB.
            /// </summary>
            public int DCBlength;           // sizeof(DCB)
            public int BaudRate;            // baudrate
            /// <summary>
            /// This is a packed bit field. SetDcbFlag writes single fields of it by bit position.
            /// </summary>
            public uint flags;

            public ushort wReserved;		// Reserved
            public ushort XonLim;			// Minimum number of bytes in use allowed 
            public ushort XoffLim;			// Minimum number of free bytes allowed  
            public byte ByteSize;			// number of bits, range 4-8
            public byte Parity;				// 0-4= no,odd,even,mark,space parity
            public byte StopBits;			// 0,1,2= 1, 1.5, 2
            public byte XonChar;            //TX Xon character
            public byte XoffChar;           //TX Xoff character
            public byte ErrorChar;          //Error replacement char
            public byte EofChar;            //End of Input Character
            public byte EvtChar;            //Received Event character
            public ushort wReserved1;       //Reserved
        }  

        private delegate void MsgHandler(string strMsg);

          #region 系统API，用于读取或写入串口

        // 系统API，用于读取串口
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool ReadFile(Int32 hFile,			            // handle of file to read
               byte[] lpBuffer,		// pointer to read buffer
               Int32 nNumberOfBytesToRead,	// number of bytes to read
              ref Int32 lpNumberOfBytesRead, // pointer to number of bytes read
              Int32 lpOverlapped             //pointer to structure for data
        );

         // 系统API，用于在串口关闭情况下清除与串口关联的所有信息
        [DllImport("kernel32.dll")]
        private static extern bool PurgeComm(Int32 hFile,	// handle of communications resource to purge  
               Int32 dwFlags	// action to perform   
        );
        #endregion

        #region PurgeComm函数的参数dwFlags
      
        private const int PURGE_TXCLEAR = 0x0004;            // Clear the output buffer of the comm port.
        private const int PURGE_RXCLEAR = 0x0008;            // Clear the input buffer of the comm port.
        private const int PURGE_RXABORT = 0x0002;            //Kill the pending/current reads to the comm port
        private const int PURGE_TXABORT = 0x0001;            //Kill the pending/current writes to the comm port
      
        #endregion

        #region   系统API，用于配置串口

        // 系统API，用于设置串口输入输出缓冲区的大小
        [DllImport("kernel32.dll")]
        private static extern bool SetupComm(Int32 hFile,	// handle to communications device
                Int32 dwInQueue,	// size of input buffer
                Int32 dwOutQueue 	// size of output buffer
        );

        #endregion

      

        #region 系统API，打开和关闭串口

        // 系统API，用于向串口写入
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool WriteFile(
            Int32 hFile,                    // handle to file to write to
            byte[] lpBuffer,    // pointer to data to write to file
            Int32 nNumberOfBytesToWrite,    // number of bytes to write
            ref Int32 lpNumberOfBytesWritten,   // pointer to number of bytes written
            Int32 lpOverlapped
        );

        // 系统API，用于向串口异步写入
        [DllImport("kernel32.dll")]
        private static extern bool WriteFileEx(
            Int32 hFile,                    // handle to file to write to
            byte[] lpBuffer,    // pointer to data to write to file
            Int32 nNumberOfBytesToWrite,    // number of bytes to write
            ref Int32 lpNumberOfBytesWritten,   // pointer to number of bytes written
            ref OVERLAPPED lpOverlapped,
            MsgHandler callfunc
        );

        // 系统API，用于关闭打开的串口
        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(
             Int32 hObject
        );

        // 系统API，获取错误代码
        [DllImport("kernel32.dll")]
        private static extern uint GetLastError();

        #endregion

        #region 常数声明 
        // Windows文件API的常量定义 

        // 和访问类型有关的常量定义
        private const uint GENERIC_READ = 0x80000000;  // 读访问Read access
        private const uint GENERIC_WRITE = 0x40000000; //  写访问Write access
        // 和文件打开方式有关的常量定义

        private const Int32 OPEN_EXISTING = 3; // 打开已存在文件Open existing

        private const Int32 INVALID_HANDLE_VALUE = -1; //无效文件句柄

        // 和属性处理方式有关的常量定义
        private const uint FILE_FLAG_OVERLAPPED = 0x40000000; //重叠方式Overlapped access

        #endregion
        #endregion

        //设置dcb中flags字段的指定位
        internal void SetDcbFlag(Int32 whichFlag, Int32 setting, ref DCB dcb)
        {

            // The setting is shifted but not masked, so it must fit its field's width. For
            // example, whichFlag 12 with setting 4 would spill into bit 14.
            setting <<= whichFlag;

            //必须用正确的方式来产生掩码，由于各种不同的历史遗留原因使得掩码
            //有的是一位，有的是两位，最后一个域是十七位

            uint mask;
            // Bits 4 and 12 start two-bit fields; bit 15 starts the seventeen-bit remainder of the
            // word. For example, whichFlag 12 clears bits 12 and 13 before the new value is ORed
            // in.
            if ((whichFlag == 4) || (whichFlag == 12))
            {
                mask = 0x03; //两位掩码（3）
            }
            else
                if (whichFlag == 15)
                {
                    mask = 0x1FFFF; //十七位的掩码
                }
                else
                {
                    mask = 0x01; //一位的掩码
                }

            // The old field is cleared first, so writing 0 actually resets a bit that was set
            // before.
            dcb.flags &= ~(mask << whichFlag); //清flag的相应域

            dcb.flags |= (uint)setting;
        }

        private void OnMsg(string str)
        {
            Console.WriteLine(str);
        }



        #region 串口通讯参数

        // com端口（打开时必须指定）
        private Int32 hComm = INVALID_HANDLE_VALUE;

        #endregion


        /// <summary>
        /// 把16进制字符型数据转换为char字符型数据
        /// </summary>
        /// <param name="hexstr"> 待转换的string字符 </param>
        /// <returns> char型字符 </returns>
        private char convertHexstrToChar(string hexstr)
        {
            // 判断是否有0x
            string tempstr = hexstr;
            // Input such as "0x1F" becomes "1F" and is parsed as 31.
            if (hexstr.Contains("0x"))
            {
                tempstr = hexstr.Substring(2);
            }
            // 把16进制数据转换为10进制数据
            int m = Convert.ToInt32(tempstr, 16);
            string s1 = char.ConvertFromUtf32(m);
            // The cast keeps only the low 16 bits of the parsed value.
            char achar = (char)m;
            return achar;
        }



        #region ********串口操作函数

        // 设置通讯串口参数（波特率等）

        public void openPort(string iPortNumber, int iBaudrate, string istopbit, byte iparity, byte idatabits)
        {
            System.Diagnostics.Stopwatch theStopWatch = new System.Diagnostics.Stopwatch();
            theStopWatch.Start();

            DCB dcb = new DCB();

            COMMTIMEOUTS ctoCommPort = new COMMTIMEOUTS();

            // 串口打开
            hComm = CreateFile(@"\\.\" + iPortNumber,
                       GENERIC_READ | GENERIC_WRITE,
                       0,
                       0,
                       OPEN_EXISTING,
                       0,
                       0
                );

            // 串口打开不成功，则抛出异常

            if (hComm == INVALID_HANDLE_VALUE)
            {
                // This is the only failure checked in the first part of openPort. The later
                // Get/Set timeout calls ignore their results.
                throw new ApplicationException("串口被占用，不能打开串口！");
            }

            // 得到当前串口的通讯参数设置
            GetCommTimeouts(hComm, ref ctoCommPort);

            // With both read totals at 0, a read returns once the gap between two incoming bytes
            // passes 1 ms, or with what is already queued.
            ctoCommPort.ReadIntervalTimeout = 1;
            ctoCommPort.ReadTotalTimeoutConstant = 0;
            ctoCommPort.ReadTotalTimeoutMultiplier = 0;
            // The write timeout is 10 ms per byte plus 500 ms. For example, 20 bytes allow 20 × 10
            // + 500 = 700 ms.
            ctoCommPort.WriteTotalTimeoutMultiplier = 10;
            ctoCommPort.WriteTotalTimeoutConstant = 500;
            SetCommTimeouts(hComm, ref ctoCommPort);

            // The size must be set before GetCommState, which reads the length from this field.
            dcb.DCBlength = Marshal.SizeOf(dcb);
            GetCommState(hComm, ref dcb);
            dcb.BaudRate = iBaudrate;
            // All flag bits are reset here, so only the SetDcbFlag calls below decide the final
            // flags.
            dcb.flags = 0;
            dcb.ByteSize = idatabits;
            byte byteStopBit = 0;
            // "1" or "1.0" maps to 0 (one stop bit) and "1.5" maps to 1; any other text, including
            // null, maps to 2 (two stop bits).
            if ((istopbit == "1.0") || (istopbit == "1"))
            {
                byteStopBit = 0;
            }
            else if (istopbit == "1.5")
                byteStopBit = 1;
            else
                byteStopBit = 2;
            dcb.StopBits = byteStopBit;
            // Uses the DCB parity codes 0 to 4, as listed on the Parity field.
            dcb.Parity = iparity;

            SetDcbFlag(0, 1, ref dcb);   //fbinary
            // Parity checking (bit 1) is switched on only when a parity other than none is chosen.
            SetDcbFlag(1, (dcb.Parity == 0) ? 0 : 1, ref dcb);
            SetDcbFlag(2, 0, ref dcb);   //fOutxCtsflow
            SetDcbFlag(3, 0, ref dcb);   //fOutxDsrflow
            SetDcbFlag(4, 0, ref dcb);   //fDtrControl
            SetDcbFlag(6, 0, ref dcb);   //fDsrsensity
            SetDcbFlag(7, 1, ref dcb);   //fTXContinueOnXoff
            SetDcbFlag(8, 0, ref dcb);   //fOutX
            SetDcbFlag(9, 0, ref dcb);   //fINx
            SetDcbFlag(10, 0, ref dcb);   //fErrorChar
            SetDcbFlag(12, 0, ref dcb);   //fRtsControl
            SetDcbFlag(14, 0, ref dcb);   //fAbortOnError

            dcb.wReserved = 0;
            dcb.XonLim = 2048; //XonLim
            dcb.XoffLim = 512; //XoffLim          
            // These are the standard XON (0x11) and XOFF (0x13) characters. They are set even
            // though fOutX and fInX are off.
            dcb.XonChar = 0x11; //十进制是17
            dcb.XoffChar = 0x13;
            dcb.ErrorChar = 0x40;
            dcb.EofChar = 0x40; // 十进制是64
            dcb.EvtChar = 0x00; //EvtChar   
            dcb.wReserved1 = 0;

            // 设置串口的通讯参数

            if (!SetCommState(hComm, ref dcb))
            {
                throw new ApplicationException("DCB设置错误，请检查DCB结构！");
            }

            // 清除串口缓存
                if (!PurgeComm(hComm, PURGE_RXCLEAR | PURGE_TXCLEAR))
                {
                    throw new ApplicationException("清理内存错误，请检查！");
                }
           
            // Requests an 8192-byte input queue and a 1024-byte output queue. The result of the
            // call is not checked.
            SetupComm(hComm, 8192, 1024);
            theStopWatch.Stop();
            // The port is recorded only after every step above has succeeded; any exception leaves
            // portList unchanged.
            portList.Append(iPortNumber, hComm);
        }

        /// <summary>
        /// 设置串口通讯
        /// </summary>
        /// <param name="ReadIntervalTimeout"></param>
        /// <param name="ReadTotalTimeoutConstant"></param>
        /// <param name="ReadTotalTimeoutMultiplier"></param>
        /// <param name="WriteTotalTimeoutMultiplier"></param>
        /// <param name="WriteTotalTimeoutConstant"></param>
        /// <param name="EofChar"></param>
        /// <param name="ErrorChar"></param>
        /// <param name="EvtChar"></param>
        /// <param name="XonChar"></param>
        /// <param name="XoffChar"></param>
        /// <param name="XonLimt"></param>
        /// <param name="XoffLimt"></param>
        /// <param name="breakChar"></param>
        /// <param name="ControlHandShake"></param>
        /// <param name="FlowChar"></param>
        public void setComPara(Int32 ReadIntervalTimeout, Int32 ReadTotalTimeoutConstant, Int32 ReadTotalTimeoutMultiplier, Int32 WriteTotalTimeoutMultiplier, Int32 WriteTotalTimeoutConstant,
                                byte EofChar, byte ErrorChar, byte EvtChar, byte XonChar, byte XoffChar, string XonLimt, string XoffLimt, byte breakChar, byte ControlHandShake, byte FlowChar)
        {
            DCB dcb = new DCB();


            COMMTIMEOUTS ctoCommPort = new COMMTIMEOUTS();

            // Timeouts are written back only when at least one of the five values differs from the
            // current setting.
            GetCommTimeouts(hComm, ref ctoCommPort);
            if ((ctoCommPort.ReadIntervalTimeout != ReadIntervalTimeout) || (ctoCommPort.ReadTotalTimeoutConstant != ReadTotalTimeoutConstant)
                    || (ctoCommPort.WriteTotalTimeoutMultiplier != WriteTotalTimeoutMultiplier) || (ctoCommPort.ReadTotalTimeoutMultiplier != ReadTotalTimeoutMultiplier)
                      || (ctoCommPort.WriteTotalTimeoutConstant != WriteTotalTimeoutConstant))
            {
                ctoCommPort.ReadIntervalTimeout = ReadIntervalTimeout;
                ctoCommPort.ReadTotalTimeoutConstant = ReadTotalTimeoutConstant;
                ctoCommPort.ReadTotalTimeoutMultiplier = ReadTotalTimeoutMultiplier;
                ctoCommPort.WriteTotalTimeoutMultiplier = WriteTotalTimeoutMultiplier;
                ctoCommPort.WriteTotalTimeoutConstant = WriteTotalTimeoutConstant;
                SetCommTimeouts(hComm, ref ctoCommPort);
            }

            // The DCB size must be set before the current state is read back, as in openPort.
            dcb.DCBlength = Marshal.SizeOf(dcb);
            GetCommState(hComm, ref dcb);
            // XonLimt and XoffLimt are parsed as Int16, so text above 32767 or non-numeric text
            // throws before anything is set.
            if ((dcb.EofChar != EofChar) || (dcb.ErrorChar != ErrorChar) ||
                (dcb.EvtChar != EvtChar) || (dcb.XonChar != XonChar) ||
                (dcb.XoffChar != XoffChar) || (dcb.XonLim != (ushort)Convert.ToInt16(XonLimt)) || (dcb.XoffLim != (ushort)Convert.ToInt16(XoffLimt)))
            {

                // Only the control characters and limits are replaced; baud rate, framing and
                // flags keep their current values.
                dcb.EofChar = EofChar;
                dcb.ErrorChar = ErrorChar;
                dcb.EvtChar = EvtChar;
                dcb.XonChar = XonChar;
                dcb.XoffChar = XoffChar;
                dcb.XonLim = (ushort)Convert.ToInt16(XonLimt); //XonLim
                dcb.XoffLim = (ushort)Convert.ToInt16(XoffLimt); //XoffLim 
                SetCommState(hComm, ref dcb);

            }
        }

        /// <summary>
        /// 关闭串口，释放资源
        /// </summary>
        public void Close()
        {
            // Calling Close a second time does nothing, because the handle is reset to -1 after
            // the first close.
            if (hComm != INVALID_HANDLE_VALUE)
            {
                CloseHandle(hComm);
                hComm = INVALID_HANDLE_VALUE;
            }          
        }

        /// <summary>
        /// 读取缓冲区里数据的字节数
        /// </summary>
        /// <returns></returns>
        public int ByteNum()
        {
            COMSTAT comStat = new COMSTAT();

            Int32 lpErrors = 0;

            // Besides reporting queue counts, ClearCommError also clears the port's error state,
            // so calling it has that side effect.
            ClearCommError(hComm, ref lpErrors, ref comStat);
            return comStat.cbInQue;
        }

        #endregion

        /// <summary>
        /// 读串口数据，2012-12-07
        /// </summary>
        /// <param name="NumBytes">读串口个数</param>
        /// <param name="BytesRead">返回读成功个数</param>
        /// <returns>返回读串口数据</returns>
        public string Read(int NumBytes, ref int BytesRead)
        {

            System.Diagnostics.Stopwatch theStopWatch = new System.Diagnostics.Stopwatch();
            theStopWatch.Start();
            byte[] ReadByte;
            // This one-byte buffer is what gets decoded when the read does not go through the
            // success branch.
            byte[] newRead = new byte[1];
            if (hComm != INVALID_HANDLE_VALUE)
            {
               
                OVERLAPPED ovlCommPort = new OVERLAPPED { };
                ovlCommPort.hEvent = CreateEvent(IntPtr.Zero, true, false, null);
                // BytesRead is reset to 0 before the call, so the caller sees 0 whenever nothing
                // is read.
                BytesRead = 0;
                ReadByte = new byte[NumBytes];
                if (ReadFile(hComm, ReadByte, NumBytes, ref BytesRead, 0))
                {
                    newRead = new byte[BytesRead];
                    for (int i = 0; i < BytesRead; i++)
                    {
                        // Zero bytes are replaced with the byte value 20 so the returned string
                        // holds no NUL characters.
                        if (ReadByte[i] == 0)
                            newRead[i] = 20;
                        else
                            newRead[i] = ReadByte[i];
                    }
                    CloseHandle(ovlCommPort.hEvent);
                }
                else
                {
                    uint err = (uint)Marshal.GetLastWin32Error();
                    CloseHandle(ovlCommPort.hEvent);

                    // 997 is ERROR_IO_PENDING. The wait is on the port handle itself, for at most
                    // 5000 ms.
                    if (err == 997)
                    {
                        WaitForSingleObject(hComm, 5000);
                    }
                    else
                        throw new ApplicationException("读取串口失败，读取错误代码:" + err);
                }
            }
            else
            {
                throw new ApplicationException("串口未打开！");
            }

            theStopWatch.Stop();
            // ASCII decoding turns any byte above 0x7F into '?'.
            return System.Text.Encoding.ASCII.GetString(newRead);
        }
        /// <summary>
        /// 清除Com口的缓存
        /// </summary>
        /// <param name="TRx">TX是Com口的发送缓存，RX是Com口的接收缓存</param>
        public void Clearcache(string TRx)
        {

            // The comparison is exact and case-sensitive. Any value other than "TX" or "RX" does
            // nothing.
            if (TRx.Equals("TX"))
            {
                //清理发送缓存
                if (!PurgeComm(hComm, PURGE_TXCLEAR))
                {
                    throw new ApplicationException("清理内存错误，请检查！");
                }
            }
            else if (TRx.Equals("RX"))
            {
                //清理接收缓存        
                if (!PurgeComm(hComm, PURGE_RXCLEAR))
                {
                    throw new ApplicationException("清理内存错误，请检查！");
                }

            }
        }



        /// <summary>
        /// 串口写数据，目前仅支持连续串口，进行写入，没有进行返回值检测功能，2013-06-07
        /// </summary>
        /// <param name="sendstr"></param>
        public void Write(string sendstr)
        {
            System.Diagnostics.Stopwatch theStopWatch = new System.Diagnostics.Stopwatch();
            theStopWatch.Start();

            // ASCII encoding sends every character outside 0 to 127 as '?'.
            byte[] WriteByte = System.Text.Encoding.ASCII.GetBytes(sendstr);
            if (hComm != INVALID_HANDLE_VALUE)
            {
                 OVERLAPPED ovlwriteCommPort = new OVERLAPPED { };
                ovlwriteCommPort.hEvent = CreateEvent(IntPtr.Zero, true, false, null);
                Int32 BytesWritten = 0;
                if (!WriteFile(hComm, WriteByte, WriteByte.Length, ref BytesWritten, 0))
                {
                    uint err = (uint)Marshal.GetLastWin32Error();
                    // 997 (ERROR_IO_PENDING) waits up to 5000 ms on the port handle. An error code
                    // of 0 is treated as success.
                    if (err == 997)
                    {
                        WaitForSingleObject(hComm, 5000);
                    }
                    else if (err == 0)
                    {
                        ;
                    }
                    else
                    {
                        // Any other error code throws, with the code included in the message.
                        CloseHandle(ovlwriteCommPort.hEvent);
                        throw new ApplicationException("写串口失败！失败代码：" + err);
                    }
                }
                CloseHandle(ovlwriteCommPort.hEvent);
            }
            else
            {
                throw new ApplicationException("串口未打开！");
            }

            theStopWatch.Stop();
        }

    }
}
