/*
 * Provides a table-driven CRC-32 accumulator and a byte-at-a-time stream cipher keyed by a
 * password. CRC builds one shared 256-entry table the first time an instance is constructed. Each
 * add call then folds bytes into a running 32-bit value that starts at 0xffffffff. For every byte,
 * Encrypt256 runs enc_code over all 16 words of its state to get a 16-bit value, and XORs the two
 * halves of that value to make the keystream byte. The plaintext byte is then XORed into all 32
 * key bytes. Encoding and decoding both change this state, so reset must run before decoding to
 * start from the same key.
 */
using System;

namespace BRIROVEL {
	public class CRC {
		private const int CRC32_POLY = 0x04C11DB7; /* AUTODIN II, Ethernet, & FDDI */

		private object lock_object = new Object();

		private static bool crc_setup = false;
		/// <summary>
		/// The table is static, so every instance shares it once crc_setup is true.
		/// </summary>
		private static uint[] crc32_table = new uint [256];
		private  uint crc_info = 0xffffffff;
		
		public CRC() {
			if(crc_setup == false) {
				lock (lock_object) {
					if(crc_setup == false) {
						int m, n;
						uint c;
						for (m = 0; m < 256; m++) {
							// Each entry is byte m placed in the top 8 bits and shifted out most
							// significant bit first, XORing the polynomial whenever the top bit
							// falls off.
							c = (uint)(m << 24);
							for (n = 8; n > 0; n--) {
								c = (c & 0x80000000) == 0x80000000 ? 
									(c  << 1) ^ CRC32_POLY : c << 1;
							}
							crc32_table[m] = c;
						}
						crc_setup = true;
					}
				}
			}
		}
		/// <summary>
		/// This is the raw register with no final inversion, and it keeps accumulating across all
		/// add calls on this instance.
		/// </summary>
		public uint crc {
			get {
				return crc_info;
			}
		}
		public void add(byte[] data) {
			if(data != null) {
				uint cu = crc_info;
				for(int len = data.Length,i = 0;i < len;i++){
					// The top byte of the register XOR the input byte picks the entry; both are at
					// most 255, so the index stays inside the table.
					cu = (cu << 8) ^ crc32_table[(cu >> 24)^data[i]];
				}
				crc_info = cu;
			}
		}
		public void add(byte[] data,int start,int len) {
			if(data != null) {
				uint cu = crc_info;
				// Processes data[start] through data[start+len-1]; the caller must keep that range
				// inside the array.
				for(int i = start;i < (len + start);i++){
					cu = (cu << 8) ^ crc32_table[(cu >> 24)^data[i]];
				}
				crc_info = cu;
			}
		}
		public void add7bit(byte[] data) {
			if(data != null) {
				uint cu = crc_info;
				for(int len = data.Length,i = 0;i < len;i++){
					cu = (cu << 7) ^ crc32_table[(cu >> 24)^data[i]];
				}
				crc_info = cu;
			}
		}
		public void add7bit(byte[] data,int start,int len) {
			if(data != null) {
				uint cu = crc_info;
				for(int i = start;i < (len + start);i++){
					cu = (cu << 7) ^ crc32_table[(cu >> 24)^data[i]];
				}
				crc_info = cu;
			}
		}

	}

	public class Encrypt256 {
		private ushort x1a2 = 0;
		private ushort si = 0;
		private ushort[] x1a0 = new ushort[16];
		private byte[] cle = new byte[32];
		private string xpass = null;

		/// <summary>
		/// The password must be non-null because reset reads its Length.
		/// </summary>
		public Encrypt256(string password) {
			xpass = password;
			reset();
		}
		public  void reset() {
			// The secret to the encryption definition
			//
			string defvalue = "abcdefghijklmnopqrstuvwxyz012345";
			short i;

			// Clear the (internal?) values
			for(i = 0; i < 32; i++) {
				cle[i] = 0;
			}
			x1a2 = 0;
			si = 0;
			for(i = 0; i < 16; i++) {
				x1a0[i] = 0;
			}

			// Fill the key with password data - preferably
			// not the same as my secret key (defvalue)!!!
			for(i = 0; (i < 32 && i < xpass.Length); i++) {
				// Only the first 32 characters count, and the cast keeps the low 8 bits of each
				// one.
				cle[i] = (byte)(xpass[i]);
			}

			// Fill it the up to 32 bytes with the rest of
			// the secret key.
			for(;i < 32; i++) {
				// Positions a short password leaves empty take defvalue's characters at the same
				// positions, so a 5-character password keeps defvalue[5] through defvalue[31].
				cle[i] = (byte)(defvalue[i]);
			}
		}
		private ushort enc_assemble() {
			ushort c, i;

			i = 0;

			// Each state word is the previous word XOR the next big-endian pair of key bytes.
			// Because enc_code(k) has already rewritten x1a0[k] when word k+1 is built, the chain
			// uses the updated values.
			x1a0[0] = (ushort)((cle[0] << 8) + cle[1]);
			c = enc_code(i++);
			x1a0[1] = (ushort)((ushort)(x1a0[0]) ^ ((cle[2] << 8) + cle[3]));
			c = (ushort)(c ^ enc_code(i++));
			x1a0[2] = (ushort)((ushort)(x1a0[1]) ^ ((cle[4] << 8) + cle[5]));
			c = (ushort)(c ^ enc_code(i++));
			x1a0[3] = (ushort)((ushort)(x1a0[2]) ^ ((cle[6] << 8) + cle[7]));
			c = (ushort)(c ^ enc_code(i++));
			x1a0[4] = (ushort)((ushort)(x1a0[3]) ^ ((cle[8] << 8) + cle[9]));
			c = (ushort)(c ^ enc_code(i++));
			x1a0[5] = (ushort)((ushort)(x1a0[4]) ^ ((cle[10]<< 8) + cle[11]));
			c = (ushort)(c ^ enc_code(i++));
			x1a0[6] = (ushort)((ushort)(x1a0[5]) ^ ((cle[12]<< 8) + cle[13]));
			c = (ushort)(c ^ enc_code(i++));
			x1a0[7] = (ushort)((ushort)(x1a0[6]) ^ ((cle[14]<< 8) + cle[15]));
			c = (ushort)(c ^ enc_code(i++));
			x1a0[8] = (ushort)((ushort)(x1a0[7]) ^ ((cle[16]<< 8) + cle[17]));
			c = (ushort)(c ^ enc_code(i++));
			x1a0[9] = (ushort)((ushort)(x1a0[8]) ^ ((cle[18]<< 8) + cle[19]));
			c = (ushort)(c ^ enc_code(i++));
			x1a0[10] = (ushort)((ushort)(x1a0[9]) ^ ((cle[20]<< 8) + cle[21]));
			c = (ushort)(c ^ enc_code(i++));
			x1a0[11] = (ushort)((ushort)(x1a0[10]) ^ ((cle[22]<< 8) + cle[23]));
			c = (ushort)(c ^ enc_code(i++));
			x1a0[12] = (ushort)((ushort)(x1a0[11]) ^ ((cle[24]<< 8) + cle[25]));
			c = (ushort)(c ^ enc_code(i++));
			x1a0[13] = (ushort)((ushort)(x1a0[12]) ^ ((cle[26]<< 8) + cle[27]));
			c = (ushort)(c ^ enc_code(i++));
			x1a0[14] = (ushort)((ushort)(x1a0[13]) ^ ((cle[28]<< 8) + cle[29]));
			c = (ushort)(c ^ enc_code(i++));
			x1a0[15] = (ushort)((ushort)(x1a0[14]) ^ ((cle[30]<< 8) + cle[31]));
			c = (ushort)(c ^ enc_code(i++));
			return c;
		}

		private ushort enc_code(int i) {
			ushort x;

			// bx starts as the running x1a2 plus the word index, so each call depends on the
			// result of the call before it.
			ushort bx = (ushort)((int)x1a2 + i);
			ushort ax = x1a0[i];
			ushort dx = 346;
			ushort di = 20021;

			x = ax;
			ax = si;
			si = x;
			x = ax;
			ax = bx;
			bx = x;
			if(ax != 0)
				ax = (ushort)((int)ax * (((int)di)|65536));

			x = ax;
			ax = dx;
			dx = x;
			if(ax != 0) {
				ax = (ushort) ((int)ax * (uint)(si));
				dx = (ushort)((int)ax + (int)dx);
			}
			x = ax;
			ax = si;
			si = x;
			// This is the same truncated multiply by 20021. After it, ax+1 becomes the new state
			// word and bx becomes the new x1a2.
			ax = (ushort)((int)ax * (di | 65536));
			bx = (ushort)((int)dx + (int)bx);
			ax++;
			x1a2 = bx;
			x1a0[i] = ax;
			return (ushort)((int)ax ^ (int)bx);
		}

		private byte encode(byte c) {
			ushort xa;
			ushort xah, xal;
			ushort i;

			xa = enc_assemble();
			xah = (ushort)((int)xa >>8);
			xal = (ushort)((int)xa & 0xff);

			// The key absorbs the plaintext byte, so decode must XOR in the recovered plaintext,
			// not the ciphertext, to keep both keys identical.
			for(i = 0; i <= 31; i++) {
				cle[i] = (byte)(cle[i] ^ c);
			}
			// The keystream byte is the high byte XOR the low byte; for example 0x12AB gives 0xB9.
			c = (byte)(c ^ ((int)xah ^ (int)xal));
			return c;
		}
		private byte decode(byte c) {
			ushort xa;
			ushort xah, xal;
			ushort i;
			xa = enc_assemble();
			xah = (ushort)((int)xa >>8);
			xal = (ushort)((int)xa & 0xff);
			c = (byte)(c ^ ((int)xah ^ (int)xal));

			for(i = 0; i <= 31; i++) {
				cle[i] = (byte)(cle[i] ^ c);
			}
			return c;
		}
		public byte[] encode(string s) {
			// Null or empty input yields null rather than an empty array.
			if(s == null || s.Length <= 0 )
				return null;
			int len = s.Length,i;
			byte[] bytes = new byte [len];
			for(i = 0;i < len;i++) {
				// The checked cast throws OverflowException for any character above 255.
				bytes[i] = encode(checked((byte)s[i]));
			}
			return bytes;
		}
		public byte[] encode(byte[] s) {
			if(s == null || s.Length <= 0 )
				return null;
			int len = s.Length,i;
			byte[] bytes = new byte [len];
			for(i = 0;i < len;i++) {
				bytes[i] = encode(s[i]);
			}
			return bytes;
		}
		public byte[] decode_byte(byte[] data) {
			if(data == null || data.Length <= 0)
				return null;
			int len = data.Length,i;
			byte[] bytes = new byte [len];
			for(i = 0;i < len;i++) {
				bytes[i] = decode(data[i]);
			}
			return bytes;
		}
		public string decode_string(byte[] data) {
			int len,i;
			string str = "";

			if(data == null || data.Length <= 0)
				return null;
			len = data.Length;
			for(i = 0;i < len;i++) {
				// Each decoded byte becomes a char from 0 to 255, so only strings that passed
				// encode's checked cast come back unchanged.
				str = str + (char)decode(data[i]);
			}
			return str;
		}
		public static string Test() {
			Encrypt256 en = new Encrypt256("Just a pass");
			byte[] b = en.encode("D");
			// Each reset rewinds the key and state to what encode started from, which the
			// following decode needs.
			en.reset();
			string s1 = en.decode_string(b);
			en.reset();
			b = en.encode("Did this work, it should have ok");
			en.reset();
			s1 = en.decode_string(b);
			if(s1 != "Did this work, it should have ok")
				return "Failed to Encode/Decode text";
			return "Passed Key Checks";
		}
	}
}
