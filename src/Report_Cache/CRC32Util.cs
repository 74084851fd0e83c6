/*
 * Computes CRC-32 checksums with a 256-entry lookup table built once per instance from the
 * reflected polynomial 0xEDB88320. Three overloads feed a stream, a string or a byte array through
 * the same per-byte step. Each run starts from 0xFFFFFFFF and returns the inverted register
 * widened to Int64, so results lie in 0 to 4294967295 and empty input gives 0.
 */
using System;
using System.IO;


namespace BeldaVo.Report_Cache
{
    class CRC32Util
    {
        protected uint[] tableCRC32_ ;
                             
        public CRC32Util() 
        { 
            tableCRC32_  = new uint[256];
            uint temp;
            uint crcConst = 0xEDB88320; 
            for ( int loop1 = 0; loop1 < 256 ; loop1++) 
            { 
                temp = (uint) loop1; 
                // Eight shift steps per entry give the CRC of that single byte; for example, entry
                // 1 works out to 0x77073096.
                for ( int loop2 = 8; loop2 >0; loop2--) 
                { 
                    if ( (temp & 1) == 1 ) 
                    { 
                        temp = ( temp >> 1 ) ^ crcConst; 
                    } 
                    else 
                    { 
                        temp >>= 1; 
                    } 
                }
                tableCRC32_[loop1] = temp; 
            } 
        }

        // Calculate CRC32 based on a stream
        public Int64 getCRC32( BufferedStream _obj_buff_stream)
        {
            int iByte = 0;
            uint crc32Result = 0xFFFFFFFF;
 
            while( (iByte = _obj_buff_stream.ReadByte()) != -1)
            {
                CalcCrc32( (byte) iByte, ref crc32Result);
            }
     
            return (Int64) (crc32Result = ~crc32Result);
        }

        // Calculate CRC32 based on String 
        public Int64 getCRC32( string _str_buff)
        {
            uint crc32Result = 0xFFFFFFFF;
            
            for( int i = 0 ; i < _str_buff.Length ; i++)
            {
                // Each char contributes only its low 8 bits, so this matches the byte overload
                // only for text whose chars are all below 256.
                CalcCrc32( (byte) _str_buff[i], ref crc32Result);
            }

            return (Int64) (crc32Result = ~crc32Result);
        }

        // Calculate CRC32 based on Bytes
        public Int64 getCRC32( byte [] _buffer)
        {
            uint crc32Result = 0xFFFFFFFF;

            for( int i = 0 ; i < _buffer.Length ; i++)
            {
                CalcCrc32( _buffer[i], ref crc32Result);
            }

            return (Int64) (crc32Result = ~crc32Result);
        }

        private void CalcCrc32( byte _byte_buff, ref uint _crc32_value)
        {
            _crc32_value = (uint)(_crc32_value >> 8 ^ tableCRC32_ [_byte_buff ^ (int)_crc32_value & 0xff ]);
        }
    }
}
