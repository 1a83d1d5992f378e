/*
 * Copies Rectangle values element by element between rectangular [,] and [,,] arrays and jagged
 * arrays of the same shape, in both directions. Rectangle is a struct, so the result shares no
 * elements with the input.
 */
using Microsoft.Xna.Framework;

namespace Puzzlix
{
    public static class RectangleFunctions
    {
        /// <summary>
        /// Each dimension's length is GetUpperBound plus one, so a 3x4 input gives three rows of
        /// four, and an empty dimension gives zero.
        /// </summary>
        public static Rectangle[][] Safe2DRect(Rectangle[,] rect)
        {
            int index, index2;
            Rectangle[][] returnedRects = new Rectangle[rect.GetUpperBound(0) + 1][];

            for (index = 0; index < returnedRects.Length; index++)
            {
                returnedRects[index] = new Rectangle[rect.GetUpperBound(1) + 1];
                for (index2 = 0; index2 < returnedRects[index].Length; index2++)
                {
                    returnedRects[index][index2] = rect[index, index2];
                }
            }

            return returnedRects;
        }

        public static Rectangle[][][] Safe3DRect(Rectangle[,,] rect)
        {
            int index, index2, index3;
            Rectangle[][][] returnedRects = new Rectangle[rect.GetUpperBound(0) + 1][][];
            
            for (index = 0; index < returnedRects.Length; index++)
            {
                returnedRects[index] = new Rectangle[rect.GetUpperBound(1) + 1][];
                for (index2 = 0; index2 < returnedRects[index].Length; index2++)
                {
                    returnedRects[index][index2] = new Rectangle[rect.GetUpperBound(2) + 1];
                    for (index3 = 0; index3 < returnedRects[index][index2].Length; index3++)
                    {
                        returnedRects[index][index2][index3] = rect[index, index2, index3];
                    }
                }
            }

            return returnedRects;
        }

        /// <summary>
        /// Sizes come from the first element at each level. Longer inner arrays are cut to that
        /// size, a shorter one throws IndexOutOfRangeException, and an empty outer array throws at
        /// rect[0].
        /// </summary>
        public static Rectangle[,,] RectTo3DRect(Rectangle[][][] rect)
        {
            Rectangle[,,] returnedRects = new Rectangle[rect.Length, rect[0].Length, rect[0][0].Length];
            for (int i = 0; i < rect.Length; i++)
            {
                for (int j = 0; j < rect[0].Length; j++)
                {
                    for (int k = 0; k < rect[0][0].Length; k++)
                    {
                        returnedRects[i, j, k] = rect[i][j][k];
                    }
                }
            }
            return returnedRects;
        }

        /// <summary>
        /// The same rule holds in two dimensions: jagged rows of lengths 3, 5 and 3 yield a 3x3
        /// array, dropping the last two values of the middle row.
        /// </summary>
        public static Rectangle[,] RectTo2DRect(Rectangle[][] rect)
        {
            Rectangle[,] returnedRects = new Rectangle[rect.Length, rect[0].Length];
            for (int i = 0; i < rect.Length; i++)
            {
                for (int j = 0; j < rect[0].Length; j++)
                {
                    returnedRects[i, j] = rect[i][j];
                }
            }
            return returnedRects;
        }
    }
}
