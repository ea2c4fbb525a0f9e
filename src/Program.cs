/*
 * A command-line tool that sends boot frames to a target over a serial port. Main picks a command
 * from the first argument and the argument count, then calls connect, load, load_to_run, execute
 * ("run") or ping, or prints usage. Each command parses its text arguments, opens the one shared
 * ComPort through openComPort, writes a frame of fixed opcode bytes and
 * least-significant-byte-first 32-bit fields, and closes the port. connect streams a file behind a
 * header built by the sendSerial* helpers and reads no reply. load, execute and load_to_run (when
 * its flag is set) append an inverted 16-bit end-around-carry sum and read one status byte back.
 */
using System;
using System.IO.Ports;
using System.IO;
using System.Threading;

namespace s32gSerialBoot
{
    class Program
    {
        /// <summary>
        /// One port object serves every command. openComPort only configures and opens it while it
        /// is closed, and returns false if it is already open, so each command closes it before
        /// returning.
        /// </summary>
        static SerialPort ComPort = new SerialPort();
        static void Main(string[] args)
        {
            
            printf("\n\n********s32g Serial Boot Loader Tool******** \n");
            // The count includes the command word, so "load COM22 115200 u-boot.bin 0x34090000" is
            // 5. Each case then demands its exact count and prints an error for any other.
            if(args.Length >= 4 )
            {
                // Only the command word is lower-cased, so "LOAD" and "load" match, while the
                // remaining arguments are passed on exactly as typed.
                switch (args[0].ToLower())
                {
                    case "connect":
                        // Six means the command plus port, baud rate, file, hex download address
                        // and hex run address.
                        if (args.Length == 6)
                        {
                            printf("Connecting and overriding intial bootloader\n\n");
                            connect(args[1], args[2], args[3], args[4],args[5]);
                        }
                        else
                        {
                            printf("ERROR: the number of arguments for 'connect' is 5\n");
                        }
                        break;
                    case "load":
                        if (args.Length == 5)
                        {
                            printf("Loading binary file\n\n");
                            load(args[1], args[2], args[3], args[4]);
                        }
                        else
                        {
                            printf("ERROR: the number of arguments for 'load' is 4\n");
                        }
                        break;
                    case "run":
                        if (args.Length == 5)
                        {
                            printf("Launching exection command\n\n");
                            execute(args[1], args[2], args[3], args[4]);
                        }
                        else
                        {
                            printf("ERROR: the number of arguments for 'run' is 4\n");
                        }
                        break;
                    case "load_to_run":
                        if (args.Length == 7)
                        {
                            printf("Launching load to run command\n\n");
                            load_to_run(args[1], args[2], args[3], args[4], args[5], args[6]);
                        }
                        else
                        {
                            printf("ERROR: the number of arguments for 'load_to_run' is 6\n");
                        }
                        break;
                    default:
                        printf("\nERROR: Only valid commands are: connect, load, ping and run\n");
                        break;
                }

                
            }
            else if(args.Length==3)
            {
                // With three arguments the command is either ping (port and baud rate) or help,
                // which ignores its two extra arguments.
                if (args[0].ToLower() == "ping")
                {
                    ping(args[1],args[2]);
                }
                else if (args[0].ToLower() == "help")
                {
                    printf("Utility to load a program serially on the s32g\n\n");
                    printf("\nUSAGE:");
                    printf("\nTo connect and override the serial boot rom code with m7 kernel bootloader use the command connect \n");
                    printf("Syntax: s32g_serialboot connect COM_PORT  baudrate file_name download_address run_address\n");
                    printf("Example:s32gSerialBoot.exe connect COM22 48000 115200_bootloader.bin 0x34500000 0x34506000\n");
                    printf("\nTo load a A kernel bootloader to a specific address use the command load\n");
                    printf("Syntax: s32g_serialboot load COM_PORT baudrate connect download_address\n");
                    printf("Example: s32gSerialBoot.exe load COM22 115200 u-boot.bin 0x34090000\n");
                    printf("\nTo start execution, there is the option to start with the M7 or A53 core\n");
                    printf("Syntax: s32g_serialboot run COM_PORT baudrate kernal_flag execute address\n");
                    printf("Example: s32gSerialBoot.exe run COM22 115200 A53 0x340a0000\n");
                    printf("\nTo download and start A kernel bootloader file with crc checking\n");
                    printf("Syntax: s32g_serialboot load_to_run COM_PORT baudrate file_name dowload_address execute_address checksum_flag\n");
                    printf("Example: s32gSerialBoot.exe load_to_run COM22 115200 u-boot.bin 0x34090000 0x340A0000 true\n");
                    printf("\nTo ping the status of the targed, use the ping command\n");
                    printf("Syntax: s32g_serialboot ping COM_PORT \n");
                    printf("Example: s32g_serialboot ping COM22 \n");
                }
                else
                {
                    printf("\nERROR: Only valid commands are: connect, load, ping and run\n");
                }
            }
            else if(args.Length==1)
            {
                // A lone argument other than "help" prints nothing after the banner, and this
                // shorter usage text omits load_to_run.
                if (args[0].ToLower() == "help")
                {
                    printf("Utility to load a program serially on the s32g\n\n");
                    printf("\nUSAGE:");
                    printf("\nTo connect and override the serial boot rom code with m7 kernel bootloader use the command connect \n");
                    printf("Syntax: s32g_serialboot connect COM_PORT  baudrate file_name download_address run_address\n");
                    printf("Example:s32gSerialBoot.exe connect COM22 48000 115200_bootloader.bin 0x34500000 0x34506000\n");
                    printf("\nTo load a A kernel bootloader to a specific address use the command load\n");
                    printf("Syntax: s32g_serialboot load COM_PORT baudrate connect download_address\n");
                    printf("Example: s32gSerialBoot.exe load COM22 115200 u-boot.bin 0x34090000\n");
                    printf("\nTo start execution, there is the option to start with the M7 or A53 core\n");
                    printf("Syntax: s32g_serialboot run COM_PORT baudrate kernal_flag execute address\n");
                    printf("Example: s32gSerialBoot.exe run COM22 115200 A53 0x340a0000\n");
                    printf("\nTo ping the status of the targed, use the ping command\n");
                    printf("Syntax: s32g_serialboot ping COM_PORT baudrate \n");
                    printf("Example: s32g_serialboot ping COM22 115200\n");
                }       
                    
            }
            else
            {
                // Reached when there are no arguments or exactly two.
                printf("\nERROR: Wrong number of arguments, check the USAGE by s32gSerialBoot.exe -h\n");
            }
            
        }
        /// <summary>
        /// Writes without adding a newline, so every caller puts "\n" in its own text.
        /// </summary>
        static void printf(string s)
        {
            System.Console.Write(s);
        }
        /// <summary>
        /// stopbit 1 selects one stop bit and any other value selects two. parity 1 selects Even, 2
        /// Odd and anything else None, always with 8 data bits and no handshake. connect passes
        /// (2,1), two stop bits and even parity, and the other commands pass (1,3), one stop bit
        /// and no parity. An IOException or UnauthorizedAccessException from Open prints a message
        /// and returns false.
        /// </summary>
        static bool openComPort(string port, int baudrate, int stopbit, int parity)
        {
            /********** Open specified com port
             * port - string of the specific port i.e on windows 'COM1' or on linux '/etc/ttys1'
             * baurate - the baudrate of the port
             *
            **********/

            if (!ComPort.IsOpen)
            {
                ComPort.PortName = port;
                ComPort.BaudRate = baudrate;
                ComPort.DataBits = 8;

                if (1==stopbit)
                {
                    ComPort.StopBits = StopBits.One;
                }
                else
                {
                    ComPort.StopBits = StopBits.Two;
                }
                ComPort.Handshake = Handshake.None;
                if (1 == parity)
                {
                    ComPort.Parity = Parity.Even;
                }
                else if(2==parity)
                {
                    ComPort.Parity = Parity.Odd;
                }
                else
                {
                    ComPort.Parity = Parity.None;
                }
                try
                {
                    ComPort.Open();
                }
                catch (IOException)
                {
                    printf("ERROR: port error: IOException\n");
                    return false;
                }
                catch (UnauthorizedAccessException)
                {
                    printf("ERROR: port error: UnauthorizedAccessException\n");
                    return false;
                }

                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Eight fixed bytes that connect sends first, ahead of the image header. Their order and
        /// values are part of the frame and must not be changed.
        /// </summary>
        static void sendSerialBootMarker()
        {
            uart_tx(0xfe);
            uart_tx(0xed);
            uart_tx(0xfa);
            uart_tx(0xce);
            uart_tx(0xca);
            uart_tx(0xfe);
            uart_tx(0xbe);
            uart_tx(0xef);
        }
        /// <summary>
        /// Four fixed bytes that connect sends right after the marker and before the two address
        /// fields.
        /// </summary>
        static void sendSerialImageHeader()
        {
            uart_tx(0xD8);
            uart_tx(0x00);
            uart_tx(0x00);
            uart_tx(0x60);
        }
        /// <summary>
        /// Sends 48 bytes of 0xFF between the length field and the file data in connect's frame.
        /// </summary>
        static void sendSerial48BytesReserved()
        {
            for (int i = 0; i < 48; i++)
            {
                uart_tx(0xff);
            }               
        }
        /// <summary>
        /// Sends the address least significant byte first, so 0x34500000 goes out as 00 00 50 34.
        /// </summary>
        static void sendSerialDownloadAddress(UInt32 address)
        {
            uart_tx((byte)((address & 0x000000ff)));
            uart_tx((byte)((address & 0x0000ff00) >> 8));
            uart_tx((byte)((address & 0x00ff0000) >> 16));
            uart_tx((byte)((address & 0xff000000) >> 24));
        }
        /// <summary>
        /// Uses the same byte order as the download address and follows it in connect's frame.
        /// </summary>
        static void sendSerialBootAddress(UInt32 address)
        {
            uart_tx((byte)((address & 0x000000ff)));
            uart_tx((byte)((address & 0x0000ff00) >> 8));
            uart_tx((byte)((address & 0x00ff0000) >> 16));
            uart_tx((byte)((address & 0xff000000) >> 24));
        }
        /// <summary>
        /// Sets bit 31 before sending the four bytes. A length of 0x6000 becomes 0x80006000 and
        /// goes out as 00 60 00 80.
        /// </summary>
        static void sendSerialBootLength( UInt32 length)
        {
            length |= 0x80000000;
            uart_tx((byte)((length & 0x000000ff)));
            uart_tx((byte)((length & 0x0000ff00) >> 8));
            uart_tx((byte)((length & 0x00ff0000) >> 16));
            uart_tx((byte)((length & 0xff000000) >> 24));
        }
        /// <summary>
        /// Transmits one byte and reads no reply.
        /// </summary>
        static void uart_tx(byte b )
        {
            ComPort.Write(new byte[] { b }, 0, 1);
         
        }

        /// <summary>
        /// Issues one Write per byte, in array order. An empty array sends nothing.
        /// </summary>
        static void uart_tx(byte[] bytes)
        {
            for(int i=0;i<bytes.Length;i++)
            {
                ComPort.Write(bytes, i, 1);
            }
        }


        /// <summary>
        /// Parses the baud rate as decimal and both addresses as hex, opens the file, then opens
        /// the port. It sends marker, header, download address, boot address, length and padding,
        /// then the file in 64-byte chunks, and reads nothing back from the target.
        /// </summary>
        static void connect(string port, string baudrate, string file, string address, string boot_address)
        {
           
            uint baud;
            UInt32 download_address;
            UInt32 hw_start_addr;


            try
            {
                // Convert.ToUInt32 throws on non-digits or values outside uint, for example "-1".
                // The catch turns either case into a message and an early return.
                baud = System.Convert.ToUInt32(baudrate);
            }
            catch (Exception)
            {
                printf("ERROR: argument baudrate in the wrong format\n");
                return;
            }

            download_address = 0;
            try
            {
                // Base-16 conversion accepts an optional "0x" prefix, so "0x34500000" and
                // "34500000" both give 0x34500000.
                download_address = System.Convert.ToUInt32(address, 16);
            }
            catch (Exception)
            {
                printf("ERROR: argument address in the wrong format\n");
                return;

            }
            hw_start_addr = 0;
            try
            {
                hw_start_addr = System.Convert.ToUInt32(boot_address, 16);
            }
            catch (Exception)
            {
                printf("ERROR: argument address in the wrong format\n");
                return;

            }
            FileStream fs;
            BinaryReader fl;
            try
            {
                // The file is opened before the port, so a missing file returns while the port is
                // still closed.
                fs = File.Open(file, FileMode.Open);
                fl = new BinaryReader(fs);
            }
            catch (FileNotFoundException)
            { 
                printf("ERROR: file not found or can't access file\n");
                return;
            }

            // Two stop bits and even parity here, unlike the other commands. On failure the reader
            // is closed before returning.
            if(!openComPort(port, (int)baud,2,1))
            {
                fl.Close();
                return;
            }

            // The field order below is the frame layout, so reordering these calls changes what
            // the target receives.
            sendSerialBootMarker();
            sendSerialImageHeader();
            sendSerialDownloadAddress(download_address);
            sendSerialBootAddress(hw_start_addr);
            // The 64-bit stream length is cast to uint, and sendSerialBootLength then sets bit 31.
            sendSerialBootLength((uint)fl.BaseStream.Length);

            sendSerial48BytesReserved();

            int bytesTransfered = 0;
            int ctr = 0;

            // ReadBytes(64) returns a shorter last chunk. A 200-byte file goes out as 64, 64, 64
            // and 8 bytes, leaving bytesTransfered at 200.
            while (fl.BaseStream.Position < fl.BaseStream.Length)
            {
                byte[] bytes = fl.ReadBytes(64);
                uart_tx(bytes);
                bytesTransfered += bytes.Length;
                ctr++;
                // Progress is printed every 64 chunks, which is every 4096 bytes, and the final
                // total is printed after the loop in every case.
                if (ctr % 64 == 0)
                {
                    Console.WriteLine("Total bytes transferred: {0}", bytesTransfered);
                }

            }
            Console.WriteLine("Total bytes transferred: {0}", bytesTransfered);
            fl.Close();
            ComPort.Close();
        }
        /// <summary>
        /// Sends opcode 0x55, the address, the size, the file data and a two-byte inverted
        /// checksum, then blocks for one status byte. 0xEE means the checksum matched and 0xFF
        /// means it failed.
        /// </summary>
        static void load(string port, string baudrate, string file, string address)
        {

            uint baud;
            UInt32 tar_address;
            int buffersize;
            int checksum = 0;

            try
            {
                baud = System.Convert.ToUInt32(baudrate);
            }
            catch (Exception)
            {
                printf("ERROR: argument baudrate in the wrong format\n");
                return;
            }


            try
            {
                tar_address = System.Convert.ToUInt32(address, 16);
            }
            catch (Exception)
            {
                printf("ERROR: argument address in the wrong format\n");
                return;

            }



            // The port is opened before the file here, so the file-error path below must close it.
            if (!openComPort(port, (int)baud,1,3))
            {
                return;
            }

            FileStream fs;
            BinaryReader fl;
            try
            {
                fs = File.Open(file, FileMode.Open);
                fl = new BinaryReader(fs);
            }
            catch (FileNotFoundException)
            {
                printf("ERROR: file not found or can't access file\n");
                ComPort.Close();
                return;
            }

            //total number of bytes to transfer
            buffersize = (int)fl.BaseStream.Length;



            // Opcode byte followed by the target address and then the byte count, each least
            // significant byte first.
            ComPort.Write(new byte[] { 0x55 }, 0, 1);
            ComPort.Write(new byte[] { (byte)((tar_address & 0x000000ff)) }, 0, 1);
            ComPort.Write(new byte[] { (byte)((tar_address & 0x0000ff00) >> 8) }, 0, 1);
            ComPort.Write(new byte[] { (byte)((tar_address & 0x00ff0000) >> 16) }, 0, 1);
            ComPort.Write(new byte[] { (byte)((tar_address & 0xff000000) >> 24) }, 0, 1);

            ComPort.Write(new byte[] { (byte)((buffersize & 0x000000ff)) }, 0, 1);
            ComPort.Write(new byte[] { (byte)((buffersize & 0x0000ff00) >> 8) }, 0, 1);
            ComPort.Write(new byte[] { (byte)((buffersize & 0x00ff0000) >> 16) }, 0, 1);
            ComPort.Write(new byte[] { (byte)((buffersize & 0xff000000) >> 24) }, 0, 1);

            // Adds the 16-bit halves of address and size. For address 0x34090000 and size
            // 0x00012345 the sum is 0x0000 + 0x3409 + 0x2345 + 0x0001 = 0x574F.
            checksum += (int)(tar_address & 0x0000ffff);
            checksum += (int)((tar_address >> 16) & 0x0000ffff);
            checksum += buffersize & 0x0000ffff;
            checksum += (buffersize >> 16) & 0x0000ffff;

            // Subtracting 0xFFFF folds the carry back into the low 16 bits (end-around carry), so
            // 0x10002 becomes 0x0003.
            while (checksum > 0xFFFF)
                checksum -= 0xFFFF;

            // Waits 100 ms between the header and the data.
            System.Threading.Thread.Sleep(100);
            // Loads the whole file into memory. The data goes out in one Write, and the checksum
            // loop below then runs over the same buffer.
            byte[] buf = fl.ReadBytes(buffersize);
            byte[] b1 = new byte[2];
            ComPort.Write(buf, 0, buf.Length);
            System.Console.WriteLine("write data length {0}", buf.Length);
            // The data is summed as little-endian 16-bit words, and an odd final byte gets a zero
            // high byte. The bytes 12 34 56 add 0x3412 and then 0x0056.
            for (int i = 0; i < buf.Length; i += 2)
            {
                if (i + 1 < buf.Length)
                {
                    b1[0] = buf[i];
                    b1[1] = buf[i + 1];
                }
                else
                {
                    b1[0] = buf[i];
                    b1[1] = 0;
                }

                // The running sum is at most 0xFFFF before each add and each word is at most
                // 0xFFFF, so a single subtraction keeps the result within 16 bits.
                checksum += ((b1[1] << 8) & 0x0000FF00) + b1[0];


                if (checksum > 0xFFFF)
                    checksum -= 0xFFFF;

            }


            // ~ flips all 32 bits, but only the low 16 are sent. A sum of 0x574F gives 0xFFFFA8B0,
            // sent as B0 then A8.
            int csum = ~checksum;
            ComPort.Write(new byte[] { (byte)((csum & 0x000000ff)) }, 0, 1);
            ComPort.Write(new byte[] { (byte)((csum & 0x0000ff00) >> 8) }, 0, 1);
            // With SerialPort's default read timeout, this waits until the target sends a byte.
            byte retval = (byte)ComPort.ReadByte();

            // Any other reply prints its numeric value. "Transfer complete" follows whatever the
            // reply was.
            if (retval == 0xEE)
                System.Console.WriteLine("bytesTransfered pkt size {0}, checksum ok", buffersize);
            else if (retval == 0xFF)
                System.Console.WriteLine("bytesTransfered pkt size {0}, checksum failed, pls check uart stability", buffersize);
            else
                System.Console.WriteLine("ERROR: unexpected output, check does the serial boot rom codes still running?: " + retval);
            

            

            System.Console.WriteLine("Transfer complete");
            ComPort.Close();
            fl.Close();

        }

        /// <summary>
        /// Sends opcode 0x99, a checksum flag byte, the load address, the entry address, the size
        /// and then the data byte by byte. Only when the flag is set does it add the inverted
        /// checksum and wait for a reply, where 0x55 means the checksum matched and 0xFF means it
        /// failed.
        /// </summary>
        static void load_to_run(string port, string baudrate, string file, string address_load, string address_run,string ifsum)
        {

            uint baud;
            UInt32 tar_address;
            UInt32 entry_address;
            int buffersize;
            int checksum = 0;
            Boolean bCheckSum = false;


            try
            {
                baud = System.Convert.ToUInt32(baudrate);
            }
            catch (Exception)
            {
                printf("ERROR: argument baudrate in the wrong format\n");
                return;
            }


            try
            {
                tar_address = System.Convert.ToUInt32(address_load, 16);
            }
            catch (Exception)
            {
                printf("ERROR: argument address in the wrong format\n");
                return;

            }

            try
            {
                entry_address = System.Convert.ToUInt32(address_run, 16);
            }
            catch (Exception)
            {
                printf("ERROR: argument address in the wrong format\n");
                return;
            }

            try
            {
                // Convert.ToBoolean accepts "true" or "false" in any letter case. Any other text
                // throws and returns before the port is opened.
                bCheckSum = System.Convert.ToBoolean(ifsum);
            }
            catch (Exception )
            {
                printf("ERROR: argument address in the wrong format\n");
                return;
            }

            if (!openComPort(port, (int)baud,1,3))
            {
                return;
            }

            FileStream fs;
            BinaryReader fl;
            try
            {
                fs = File.Open(file, FileMode.Open);
                fl = new BinaryReader(fs);
            }
            catch (FileNotFoundException)
            {
                printf("ERROR: file not found or can't access file\n");
                ComPort.Close();
                return;
            }

            //total number of bytes to transfer
            buffersize = (int)fl.BaseStream.Length;

            // The flag byte is 0x01 when checking is on and 0x00 otherwise, because a new one-byte
            // array is zero-filled.
            ComPort.Write(new byte[] { 0x99 }, 0, 1);
            if (bCheckSum)
                ComPort.Write(new byte[] { 0x01 }, 0, 1);
            else
                ComPort.Write(new byte[1], 0, 1);
            ComPort.Write(new byte[] { (byte)((tar_address & 0x000000ff)) }, 0, 1);
            ComPort.Write(new byte[] { (byte)((tar_address & 0x0000ff00) >> 8) }, 0, 1);
            ComPort.Write(new byte[] { (byte)((tar_address & 0x00ff0000) >> 16) }, 0, 1);
            ComPort.Write(new byte[] { (byte)((tar_address & 0xff000000) >> 24) }, 0, 1);

            ComPort.Write(new byte[] { (byte)((entry_address & 0x000000ff)) }, 0, 1);
            ComPort.Write(new byte[] { (byte)((entry_address & 0x0000ff00) >> 8) }, 0, 1);
            ComPort.Write(new byte[] { (byte)((entry_address & 0x00ff0000) >> 16) }, 0, 1);
            ComPort.Write(new byte[] { (byte)((entry_address & 0xff000000) >> 24) }, 0, 1);

            ComPort.Write(new byte[] { (byte)((buffersize & 0x000000ff)) }, 0, 1);
            ComPort.Write(new byte[] { (byte)((buffersize & 0x0000ff00) >> 8) }, 0, 1);
            ComPort.Write(new byte[] { (byte)((buffersize & 0x00ff0000) >> 16) }, 0, 1);
            ComPort.Write(new byte[] { (byte)((buffersize & 0xff000000) >> 24) }, 0, 1);

            // Each 16-bit half is folded right after it is added, so the sum stays within 16 bits
            // at every step. The 100 ms pause happens only on this path.
            if (bCheckSum)
            {
                checksum += (int)(tar_address & 0x0000ffff);
                while (checksum > 0xFFFF)
                    checksum -= 0xFFFF;
                checksum += (int)((tar_address >> 16) & 0x0000ffff);
                while (checksum > 0xFFFF)
                    checksum -= 0xFFFF;
                checksum += (int)((entry_address) & 0x0000ffff);
                while (checksum > 0xFFFF)
                    checksum -= 0xFFFF;
                checksum += (int)((entry_address >> 16) & 0x0000ffff);
                while (checksum > 0xFFFF)
                    checksum -= 0xFFFF;
                checksum += buffersize & 0x0000ffff;
                while (checksum > 0xFFFF)
                    checksum -= 0xFFFF;
                checksum += (buffersize >> 16) & 0x0000ffff;
                while (checksum > 0xFFFF)
                    checksum -= 0xFFFF;


                System.Console.WriteLine("header sum={0}", checksum);




                System.Threading.Thread.Sleep(100);
            }
            byte[] buf = fl.ReadBytes(buffersize);
            byte[] b1 = new byte[2];
            // Every data byte is written on its own. The checksum word is built from the same
            // pair, and an odd final byte is sent once and summed with a zero high byte.
            for (int i = 0; i < buf.Length; i += 2)
            {
                if (i + 1 < buf.Length)
                {
                    b1[0] = buf[i];
                    ComPort.Write(new byte[] { b1[0] }, 0, 1);
                    b1[1] = buf[i + 1];
                    ComPort.Write(new byte[] { b1[1] }, 0, 1);

                }
                else
                {
                    b1[0] = buf[i];
                    ComPort.Write(new byte[] { b1[0] }, 0, 1);
                    b1[1] = 0;
                }
                if (bCheckSum)
                {
                    checksum += ((b1[1] << 8) & 0x0000FF00) + b1[0];


                    if (checksum > 0xFFFF)
                        checksum -= 0xFFFF;
                }

            }
            System.Console.WriteLine("write data length {0}", buf.Length);
            // Without the flag no checksum is sent and no reply is read, so the command ends as
            // soon as the data is written.
            if (bCheckSum)
            { 
                int csum = ~checksum;
                System.Console.WriteLine("sum={0},csum={1}", checksum, csum);
                ComPort.Write(new byte[] { (byte)((csum & 0x000000ff)) }, 0, 1);
                ComPort.Write(new byte[] { (byte)((csum & 0x0000ff00) >> 8) }, 0, 1);
                byte retval = (byte)ComPort.ReadByte();
            
                // This command's success byte is 0x55, where load expects 0xEE.
                if (retval == 0x55)
                    System.Console.WriteLine("bytesTransfered pkt size {0}, checksum ok", buffersize);
                else if (retval == 0xFF)
                    System.Console.WriteLine("bytesTransfered pkt size {0}, checksum failed, pls check uart stability", buffersize);
                else
                    System.Console.WriteLine("ERROR: unexpected output, check does the serial boot rom codes still running?: " + retval);
            }

            System.Console.WriteLine("Transfer complete:"+buffersize.ToString());
            ComPort.Close();
            fl.Close();

        }

        /// <summary>
        /// Checks the core name, opens the port, then polls with 0x77 until 0xCC comes back, giving
        /// up after five failed tries. It then sends 0xAA, the start address, two core bytes and
        /// the inverted checksum, and reads one reply, where 0x33 means the checksum matched and
        /// 0x99 means it failed.
        /// </summary>
        static void execute(string port, string baudrate, string core, string address)
        {
            uint baud = 0;
            UInt32 start_address;
            byte resp = 0;
            int cnt;
            int checksum;

            try
            {
                baud = System.Convert.ToUInt32(baudrate);
            }
            catch (Exception)
            {
                printf("ERROR: argument baudrate in the wrong format\n");
                return;
            }


            start_address = 0;
            try
            {
                start_address = System.Convert.ToUInt32(address, 16);
            }
            catch (Exception)
            {
                printf("ERROR: argument address in the wrong format\n");
                return;

            }

            // The core is checked before the port is opened, so that no frame is left unfinished.
            if (core != "A53" && core != "M7")
            {
                printf("ERROR: Invalid core argument, valid strings are: A53 or M7");
                return;
            }

            if (!openComPort(port, (int)baud,1,3))
            {
                return;
            }
            Console.WriteLine("opencom ok");

            resp = 0x00;
            cnt = 5;

            // Each attempt sends 0x77, waits 100 ms and reads a byte only if one is waiting.
            // Otherwise resp keeps its previous value. A failed attempt waits another 500 ms, and
            // when cnt reaches 0 the port is closed and the method returns.
            while (true)
            {
                ComPort.Write(new byte[] { 0x77 }, 0, 1);
                System.Threading.Thread.Sleep(100);
                if (ComPort.BytesToRead > 0)
                    resp = (byte)ComPort.ReadByte();

                // Only the first waiting byte is checked on each attempt, and any further bytes
                // stay in the input buffer.
                if (resp == 0xCC)
                {
                    break;
                }
                else
                {
                    printf("ERROR: attempted to connect\n");
                    System.Threading.Thread.Sleep(500);
                    cnt--;
                }

                if (cnt == 0)
                {
                    printf("ERROR: the target is not running the overriden bootloader, reset targed and CONNECT again\n");
                    ComPort.Close();
                    return;
                }
            }

            // The sum is the two address halves plus 1 for A53. For 0x340A0000 on A53 that is
            // 0x340B, whose complement 0xFFFFCBF4 goes out as F4 then CB.
            checksum = 0x00;
            ComPort.Write(new byte[] { 0xAA }, 0, 1);
            ComPort.Write(new byte[] { (byte)((start_address & 0x000000ff)) }, 0, 1);
            ComPort.Write(new byte[] { (byte)((start_address & 0x0000ff00) >> 8) }, 0, 1);
            ComPort.Write(new byte[] { (byte)((start_address & 0x00ff0000) >> 16) }, 0, 1);
            ComPort.Write(new byte[] { (byte)((start_address & 0xff000000) >> 24) }, 0, 1);


            checksum += (int)(start_address & 0x0ffff);
            checksum += (int)(start_address >> 16 & 0x0ffff);

            // The comparison is case-sensitive and matches the earlier check, which already
            // rejected spellings such as "a53". A53 sends 01 00 and M7 sends 00 00.
            if (core == "A53")
            {
                ComPort.Write(new byte[] { 0x01 }, 0, 1);
                ComPort.Write(new byte[] { 0x00 }, 0, 1);
                checksum += 0x01;
            }
            else if (core == "M7")
            {
                ComPort.Write(new byte[] { 0x00 }, 0, 1);
                ComPort.Write(new byte[] { 0x00 }, 0, 1);
            }
            else
            {
                // Not reached: the core was checked before the port was opened.
                ComPort.Close();
                printf("ERROR: Invalid core argument, valid strings are: A53 or M7");
                return;
            }
            // The largest possible sum, 0xFFFF + 0xFFFF + 1 = 0x1FFFF, folds to 0x0001 in two
            // iterations.
            while (checksum > 0xFFFF)
            {
                checksum -= 0xFFFF;
            }

            int csum = ~checksum;
            ComPort.Write(new byte[] { (byte)((csum & 0x000000ff)) }, 0, 1);
            ComPort.Write(new byte[] { (byte)((csum & 0x0000ff00) >> 8) }, 0, 1);
            System.Console.WriteLine("send checksum");
            resp = 0x00;

            // Blocks for the single status byte, which is read once and not retried.
            resp = (byte)ComPort.ReadByte();
            System.Console.WriteLine("read checksum");

            if (resp == 0x33)
            {
                System.Console.WriteLine("execute checksum ok");
            }
            else if (resp == 0x99)
            {
                System.Console.WriteLine("execute checksum failed.");
            }
            else
            {
                System.Console.WriteLine("ERROR: unexpected error, check does the serial boot rom codes still running?: " + resp);
            }


            ComPort.Close();
            return;
        }



        /// <summary>
        /// Probes first at the given baud rate, where a 0xCC reply is reported as the overriding
        /// bootloader. Otherwise it switches to 48000 baud and sends 0x77 again, where an echoed
        /// 0x77 is reported as the native bootloader. The baud rate is not switched back, so from
        /// the second attempt onward both probes run at 48000.
        /// </summary>
        static void ping(string port, string baudrate)
        {

            uint baud;

            byte resp=0x00;



            try
            {
                baud = System.Convert.ToUInt32(baudrate);
            }
            catch (Exception)
            {
                printf("ERROR: argument baudrate in the wrong format\n");
                return;
            }


            if (!openComPort(port, (int)baud,1,3))
            {
                return;
            }
            int cnt = 5;
            while (true)
            {
                ComPort.Write(new byte[] { 0x77 }, 0, 1);
                System.Threading.Thread.Sleep(100);
                if (ComPort.BytesToRead > 0)
                    resp = (byte)ComPort.ReadByte();
                if (resp == 0xCC)
                {
                    printf("PING: The target is running the overriden bootloader\n");
                    break;
                }
                else
                {
                    // Discards any waiting input before the second probe, so its reply is read
                    // from an empty buffer.
                    ComPort.DiscardInBuffer();
                    ComPort.BaudRate = 48000;
                    ComPort.Write(new byte[] { 0x77 }, 0, 1);
                    System.Threading.Thread.Sleep(100);
                    if (ComPort.BytesToRead > 0)
                        resp = (byte)ComPort.ReadByte();
                    if (resp == 0x77)
                    {
                        printf("PING: The target is running the native bootloader\n");
                        break;
                    }
                    // Clears leftover input again before the pause, so the next attempt starts
                    // with an empty buffer.
                    ComPort.DiscardInBuffer();
                    printf("ERROR: attempted to connect\n");

                    System.Threading.Thread.Sleep(500);
                    cnt--;
                }
                // After five failed attempts, roughly 700 ms each, the port is closed and the
                // method returns.
                if (cnt == 0)
                {
                    printf("ERROR: the target is not responding properly, reset targed and CONNECT again\n");
                    ComPort.Close();
                    return;
                }
            }
            ComPort.Close();
            return;
        }

    }
}
