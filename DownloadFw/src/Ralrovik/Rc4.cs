/*
 * Implements the RC4 stream cipher over char arrays, with a fresh key schedule on every call.
 * CriptaDecripta resets the state with Rc4_Init, then XORs each input char with the next keystream
 * value from Rc4_output. Because of this, the same call with the same key both encrypts and
 * decrypts.
 */
using System;

namespace Ralrovik
{
    public class Rc4
    {
        private char[] S;

        private UInt32 m_i, m_j;
        private char[] Iv;
        private static char[] Rc4_secret_key;

        public Rc4()
        {
            S = new Char[256];
            Iv = new Char[3];
        }

        public void Rc4_Init(char[] chiave)
        {
            m_i = 0;
            while (m_i < 256)
            {
                S[m_i] = (char)m_i;
                m_i++;
            }

            m_j = 0;
            m_i = 0;
            while (m_i < 256)
            {
                // Key chars are used cyclically; an empty key makes the modulo divide by zero.
                m_j = (m_j + chiave[m_i % chiave.Length] + S[m_i] & 0xFF);
                char swp = S[m_i];
                S[m_i] = S[m_j];
                S[m_j] = swp;
                m_i++;
            }

            m_i = 0;
            m_j = 0;
        }


        public char Rc4_output()
        {

            m_i = (m_i + 1) & 0xFF;
            m_j = (m_j + S[m_i] & 0xFF);

            char swp = S[m_i];
            S[m_i] = S[m_j];
            S[m_j] = swp;

            // Sums are masked to 0..255 so every index stays within S.
            return (S[(S[m_i] + S[m_j] & 0xFF)]);
        }


        public char[] CriptaDecripta(char[] plain_text, char[] chiave)
        {

            Rc4_secret_key = chiave;
            int i;

            char[] cipher_text = new char[plain_text.Length];


            Rc4_Init(chiave);

            // encrypt assuming an ascii "plaintext"
            for (i = 0; i < plain_text.Length; i++)
                cipher_text[i] = (char)(plain_text[i] ^ Rc4_output());

            return cipher_text;
        }


    }
}
