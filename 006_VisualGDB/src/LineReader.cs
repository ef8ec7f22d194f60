using System;
using System.Collections.Generic;


/// <summary>
/// Splits received data chunks into text lines
/// </summary>
public class LineReader
{
    #region Properties

    /// <summary>
    /// The incomplete line received so far
    /// </summary>
    public string Remainder
    {
        get { return mString; }
    }

    #endregion

    #region Methods

    /// <summary>
    /// Parses a data chunk to form string lines
    /// </summary>
    /// <param name="buffer">The data chunk to work on</param>
    /// <param name="offset">the Offset of useful data in the data chunk</param>
    /// <param name="count">The size of the useful data in the data chunk</param>
    /// <returns>List of received lines</returns>
    public IEnumerable<string> ReadLines(byte[] buffer, int offset, int count)
    {
        List<string> linesList = new List<string>();

        // Add new characters to the previously incomplete lines
        mString += mDecoder.Decode(buffer, offset, count);

        // Catch complete lines
        int spos = 0, epos;
        // Only '\n' ends a line, so a '\r' before it stays at the end of the returned line.
        while ((epos = mString.IndexOf('\n', spos)) != -1)
        {
            linesList.Add(mString.Substring(spos, epos - spos));
            spos = epos + 1;
        }

        // Add the end incomplete line to the string
        if (spos != 0)
        {
            mString = mString.Substring(spos);
        }

        // Empty when the chunk completes no line.
        return linesList;
    }
    #endregion

    #region Variables
    /// <summary>Char Decoder</summary>
    private Utf8Decoder mDecoder = new Utf8Decoder();

    /// <summary>Incomplete lines</summary>
    private string mString = "";
    #endregion
}
