// Stand-in for the Crestron SDK's Crestron.SimplSharp.Cryptography (MD5, RNGCryptoServiceProvider),
// handing on to System.Security.Cryptography.
namespace Crestron.SimplSharp.Cryptography
{
    public class MD5
    {
        private readonly System.Security.Cryptography.MD5 _md5 = System.Security.Cryptography.MD5.Create();

        public static MD5 Create()
        {
            return new MD5();
        }

        public byte[] ComputeHash(byte[] buffer)
        {
            return _md5.ComputeHash(buffer);
        }
    }

    public class RNGCryptoServiceProvider
    {
        public void GetBytes(byte[] data)
        {
            System.Security.Cryptography.RandomNumberGenerator.Fill(data);
        }
    }
}
