using System.Security.Cryptography;

namespace Mono.Security.Cryptography {
	// References:
	// a.	The MD4 Message-Digest Algorithm
	//	http://www.ietf.org/rfc/rfc1320.txt

	public abstract class MD4 : HashAlgorithm {

		protected MD4 () 
		{
			// HashSizeValue is in bits, giving a 16-byte digest.
			HashSizeValue = 128; // 128 bits, 16 bytes
		}

		static public new MD4 Create () 
		{
			return MD4.Create ("MD4");
		}

		static public new MD4 Create (string hashName) 
		{
			// This falls back to MD4Managed when no type is registered under the name.
			object o = CryptoConfig.CreateFromName (hashName);
			// in case machine.config isn't configured correctly 
			if (o == null)
				o = new MD4Managed ();
			// Throws InvalidCastException if the registered type is not an MD4.
			return (MD4)o;
		}
	}

}
