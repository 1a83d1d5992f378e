using System;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Storage;

namespace Puzzlix
{
    public static class SharedData
    {
        /// <summary>
        /// The controlling pad; controlI exposes it as 0 to 3.
        /// </summary>
        public static PlayerIndex control;

        public static string[] PlayerNames;

        public static bool[] signedIn;
        public static bool[] onLIVE;
        public static IAsyncResult[] res;
        public static StorageDevice[] Storage;
        /// <summary>
        /// The settings storage device and its pending selector request. Puzzlix.Update keeps at
        /// most one of the two set at a time.
        /// </summary>
        public static StorageDevice gameSettings;
        public static IAsyncResult settingsRes;
        public static Settings settings;

        /// <summary>
        /// The quarter-size capture written by Puzzlix.Draw, which sets ScreenshotTaken alongside
        /// it.
        /// </summary>
        public static Texture2D screenshot;
        public static bool ScreenshotTaken = false;

        public static GraphicsDevice dev;

        public static GamePadState2 keyboardState;
        public static bool keyboardOnly = false;

        public static void Setup(GraphicsDevice device)
        {
            // Runs once and loads all required shared data
            PlayerNames = new string[4];
            signedIn = new bool[4];
            onLIVE = new bool[4];
            Storage = new StorageDevice[4];
            res = new IAsyncResult[4];
            gameSettings = null;
            settingsRes = null;
            keyboardState = new GamePadState2();

            PlayerNames[0] = "Player 1";
            PlayerNames[1] = "Player 2";
            PlayerNames[2] = "Player 3";
            PlayerNames[3] = "Player 4";

            settings = null;

            dev = device;
        }

        public static int controlI
        {
            get { return PlayerIndexToInt(control); }
            set { control = IntToPlayerIndex(value); }
        }

        public static string GetPlayerName(int index)
        {
            return PlayerNames[index];
        }

        /// <summary>
        /// Polls all four pads on every read, and Puzzlix.Update treats zero as keyboard-only play.
        /// </summary>
        public static int ConnectedControllers
        {
            get
            {
                int count = 0;
                int index;

                for (index = 0; index < 4; index++)
                {
                    if (GamePad.GetCapabilities(IntToPlayerIndex(index)).IsConnected == true)
                    {
                        count++;
                    }
                }
                return count;
            }
        }

        /// <summary>
        /// Both conversions send anything outside the four players to the first one. So
        /// IntToPlayerIndex(7) gives PlayerIndex.One, and controlI then reads 0.
        /// </summary>
        public static int PlayerIndexToInt(PlayerIndex index)
        {
            switch (index)
            {
                case PlayerIndex.One:
                    return 0;
                case PlayerIndex.Two:
                    return 1;
                case PlayerIndex.Three:
                    return 2;
                case PlayerIndex.Four:
                    return 3;
                default:
                    return 0;
            }
        }

        public static PlayerIndex IntToPlayerIndex(int index)
        {
            switch (index)
            {
                case 0:
                    return PlayerIndex.One;
                case 1:
                    return PlayerIndex.Two;
                case 2:
                    return PlayerIndex.Three;
                case 3:
                    return PlayerIndex.Four;
                default:
                    return PlayerIndex.One;
            }
        }

        /// <summary>
        /// Width and height go first as four hex digits each, then eight digits per pixel in R, G,
        /// B, A order, so a 2x1 texture gives 8 + 16 = 24 characters. Sizes above 65535 need more
        /// than four digits and would not read back.
        /// </summary>
        public static string TextureToString(Texture2D tex)
        {
            StringBuilder str = new StringBuilder();
            
            int index;
            Color[] original = new Color[tex.Width * tex.Height];
            tex.GetData<Color>(original);

            str.AppendFormat("{0:X4}", tex.Width);
            str.AppendFormat("{0:X4}", tex.Height);

            for (index = 0; index < tex.Width * tex.Height; index++)
            {
                str.AppendFormat("{0:X2}", original[index].R);
                str.AppendFormat("{0:X2}", original[index].G);
                str.AppendFormat("{0:X2}", original[index].B);
                str.AppendFormat("{0:X2}", original[index].A);
            }

            return str.ToString();
        }

        public static Texture2D StringToTexture(string HexString)
        {
            int Len = HexString.Length;
            int index;
            int colPosition;
            byte[] byteArray = new byte[Len / 2];

            for (index = 0; index < Len; index += 2)
            {
                byteArray[index / 2] = Convert.ToByte(HexString.Substring(index, 2), 16);
            }

            // The first four bytes rebuild the size, high byte first: "0002" becomes bytes 0 and
            // 2, so the width is 0*256+2 = 2. dev must already have been set by Setup.
            Texture2D tex = new Texture2D(dev, byteArray[0] * 256 + byteArray[1], byteArray[2] * 256 + byteArray[3]);

            Color[] colors = new Color[tex.Width * tex.Height];
            colPosition = 0;

            // Pixels start at byte 4, four bytes each in RGBA order, and fill colors in the order
            // GetData produced them.
            for (index = 4; index < byteArray.Length - 1; index += 4)
            {
                colors[colPosition] = new Color(byteArray[index], byteArray[index + 1], byteArray[index + 2], byteArray[index + 3]);
                colPosition++;
            }

            tex.SetData<Color>(colors);

            return tex;
        }
    }
}
