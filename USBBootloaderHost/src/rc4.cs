/*
 * Implements the RC4 stream cipher over char arrays. Rc4_Init permutes S from the key, Rc4_output
 * advances both indices and yields one keystream value, and CriptaDecripta XORs the input with
 * that stream. Since XOR undoes itself, running CriptaDecripta again with the same key restores
 * the input.
 */
namespace USBBootloaderHost
{
    /****************************/
    /* 	RC4 ENCRYPT/DECRYPT		*/
    /* ********************** */
    public class Rc4
    {
        // variables
        private char[] S;                // S[256] array
        private uint m_i;                // i index
        private uint m_j;                // j index
        private char[] Iv;               // Initial Vector[3], at least
        private static char[] Rc4_secret_key; // same key used to encrypt/decrypt


        // Constructor void
        public Rc4()
        {
            S = new char[256];
            Iv = new char[3];
        }



        // inizializza la cifratura rc4
        public void Rc4_Init(char[] chiave)
        {
            m_i = 0;
            while (m_i < 256)
            {
                S[m_i] = (char)m_i;
                m_i++;
            } // end while
            m_j = 0;
            m_i = 0;

            while (m_i < 256)
            {
                // Key chars repeat by modulus, so a 5-char key cycles every 5 positions. An empty
                // key throws on the division by zero, and the mask keeps j in 0..255.
                m_j = (m_j + chiave[(int)(m_i % chiave.Length)] + S[m_i]) & 255;



                char temp = S[m_i];
                S[m_i] = S[m_j];
                S[m_j] = temp;
                m_i++;
            }
            // Indices are reset so the keystream starts from the same state after each init.
            m_i = 0;
            m_j = 0;
        }


        // output del cifrario rc4
        public char Rc4_output()
        {


            m_i = (m_i + 1) & 255;
            m_j = (m_j + S[m_i]) & 255;
            char temp = S[m_i];
            S[m_i] = S[m_j];
            S[m_j] = temp;
            // The index wraps mod 256, for example 200+100=300 gives 44.
            return S[S[m_i] + S[m_j] & 255];
        }



        // Cripta decripta
        public char[] CriptaDecripta(char[] plain_text, char[] chiave)
        {



            Rc4_secret_key = chiave;
            int i;
            char[] cipher_text = new char[plain_text.Length];


            Rc4_Init(chiave);
            for (i = 0; i < plain_text.Length; i++)
            {
                cipher_text[i] = (char)(plain_text[i] ^ Rc4_output());
            }
            return cipher_text;
        }
    }
}
