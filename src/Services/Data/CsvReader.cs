using System;
using System.Collections;
using System.Text;
using System.IO;

namespace Agilent.TMAdapters.Services.Data
{
    /// <summary>
    ///   Represents a reader that provides fast, noncached, forward-only access to
    ///   comma separated value data using ones row of data at a time.
    /// </summary>
    public class CsvReader
    {
        private readonly ArrayList _values;
        private readonly char[] _buffer;
        private readonly TextReader _r;
        private int _fields;
        private int _pos, _used;
        private char _quoteChar;
        private char _eol;
        private char _colDelim = ',';
        private const int EOF = 0xFFFF;

        /// <summary>
        ///   Creates an instance of the <see cref="CsvReader"/> class given
        ///   the input stream and buffer size in the form of a <see cref="Stream"/>.
        /// </summary>

        public CsvReader(Stream stm, int bufsize)
        {
            // The encoding is taken from a byte order mark when one is present.
            this._r = new StreamReader(stm, true);
            this._buffer = new char[bufsize];
            this._values = new ArrayList();
        }

        /// <summary>
        ///   Creates an instance of the <see cref="CsvReader"/> class given
        ///   the input stream and buffer size in the form of a <see cref="TextReader"/>.
        /// </summary>

        public CsvReader(TextReader stm, int bufsize)
        {
            this._r = stm;
            this._buffer = new char[bufsize];
            this._values = new ArrayList();
        }

        /// <summary>
        ///   Gets the underlying <see cref="TextReader"/>.
        /// </summary>

        private TextReader Reader
        {
            get { return this._r; }
        }

        /// <summary>
        ///   Gets the quote character in use. There are two types of quotes. \' or \"
        /// </summary>

        private char QuoteChar
        {
            get { return _quoteChar; }
        }

        /// <summary>
        ///   Gets or sets the delimiter in use.
        /// </summary>

        private char Delimiter
        {
            get { return _colDelim; }
            set { _colDelim = value; }
        }

        /// <summary>
        ///   Gets the count of fields found in the current record.
        /// </summary>

        public int FieldCount
        {
            get
            {
                return _fields;
            }
        }

        /// <summary>
        ///   Gets the count of value-populated fields found in the current record.
        /// </summary>

        public int PopulatedFieldCount
        {
            get
            {
                // Only trailing empty fields are left out: for "a,,b,," FieldCount is 5 and this
                // gives 3.
                int i = _fields - 1;
                while (i >= 0 && ((StringBuilder)_values[i]).Length == 0)
                    i--;
                return i + 1;
            }
        }

        /// <summary>
        ///   Gets the value of the field at the specified zero-based index.
        /// </summary>

        public string this[int i]
        {
            get
            {
                return _values[i].ToString();
            }
        }

        /// <summary>
        ///   Reads the next row of CSV data from the reader.
        /// </summary>
        /// <returns>
        ///   Returns the number of lines read from the input stream, including skipped blank lines.
        ///   If it returns zero, the stream is currently at the end of the stream and it is unable to read any further. 
        /// </returns>

        public int Read()
        {
            int lines = 0;

            _fields = 0;

            char c = ReadChar();

            if (c == '\0')
                return 0;

            // A '\n' right after a record that ended in '\r' is the second half of a CRLF pair;
            // dropping it here keeps it from being counted as one more line.
            if (c == '\n' && _eol == '\r') 
                c = ReadChar();

            // Blank lines and lines of only spaces before the record are skipped. Only '\n' adds
            // to the count, so lone '\r' endings are not counted.
            while (c == '\r' || c == '\n' || c == ' ')
            {
                if (c == '\n')
                    lines++;
                c = ReadChar();
            }

            // If nothing but blank lines remain, end of data is reported and the lines skipped are
            // not returned.
            if (c == '\0')
                return 0;

            do
            {
                StringBuilder sb = AddField();

                // skip leading blanks
                while (c != '\0' && (c == ' ' || c == '\t'))
                    c = ReadChar();

                // we're looking for quoted strings
                if (c == '\'' || c == '"')
                {
                    // Either ' or " may open a field, and only that same character closes it; the
                    // other is literal text inside. A doubled closing character is one literal
                    // quote, text after the close up to the delimiter is dropped, and an unclosed
                    // quote runs to end of data, taking delimiters and line breaks with it.
                    _quoteChar = c;
                    c = ReadChar();
                    bool end = false;
                    for (;;)
                    {
                        // Quoted text is kept as written; no blanks are stripped from it.
                        while (c != '\0' && c != _quoteChar)
                        {
                            sb.Append(c);
                            c = ReadChar();
                        }

                        if (c == _quoteChar)
                        {
                            end = true;

                            c = ReadChar();
                            if (c == _quoteChar)
                            {
                                // doubled quote -> add one to new string and keep going
                                end = false;
                                sb.Append(c);
                                c = ReadChar();
                            }
                        }

                        if (end || c == '\0') break;
                    }
                    // advance to delim, eof or eol
                    while (c != _colDelim && c != '\0' && c != '\n' && c != '\r')
                        c = ReadChar();
                }
                else
                {
                    // not quoted. keep reading till eof, comma or newline
                    // any trailing blanks will be removed (see below)
                    while (c != '\0' && c != '\n' && c != '\r' && c != _colDelim)
                    {
                        sb.Append(c);
                        c = ReadChar();
                    } 

                    // strip blanks from end of non-quoted field

                    while (sb.Length > 0 && (sb[sb.Length - 1] == ' ' || sb[sb.Length - 1] == '\t'))
                        sb.Length -= 1;
                }

                // A delimiter followed by a line end adds an empty last field, so "a,b," then a
                // newline gives three fields; a delimiter at end of data adds none, so the same
                // text with no newline gives two.
                if (c == _colDelim)
                {
                    c = ReadChar();     // eat delim and set us up for loop check
                    if (c == '\n' || c == '\r')
                        sb = AddField();    // last char was delim -> add a blank field to list
                }
            } while (c != '\0' && c != '\r' && c != '\n');

            // Remembered so the next Read can drop the '\n' of a CRLF.
            _eol = c;
            lines++;
            return lines;
        }

        /// <summary>
        ///   returns an array of strings containing the populated values of the current row of data.
        /// </summary>

        public string[] GetPopulatedFields()
        {
            return GetPopulatedFields(0);
        }

        /// <summary>
        ///   returns an array of strings containing the populated values of the current row of data, 
        ///   with missing values appended if the specified row is incomplete. 
        /// </summary>
        /// <param name="desiredFieldCount">
        ///   The number of fields to appear in the row. If the number of populated 
        ///   fields is less than this number we will add blank data items to the array returned to 
        ///   provide this number of items.
        /// </param>

        public string[] GetPopulatedFields(int desiredFieldCount)
        {
            // how many fields we get is the larger of the populated
            // fields and the requested desiredFieldCount, capped at the actual fields.
            int n = Math.Max(PopulatedFieldCount, Math.Min(desiredFieldCount, FieldCount));

            // With FieldCount 5 and PopulatedFieldCount 3, a desired count of 4 gives 4 strings,
            // 10 gives 5 and 0 gives 3.
            string[] strings = new string[n];
            for (int i = 0; i < n; i ++)
                strings[i] = this[i];

            return strings;
        }

        /// <summary>
        /// Refills the buffer once all of it is consumed. '\0' is the end-of-data signal, so a NUL
        /// in the text also ends the record and the read.
        /// </summary>
        private char ReadChar()
        {
            if (_pos == _used)
            {
                _pos = 0;
                _used = _r.Read(_buffer, 0, _buffer.Length);
            }

            if (_pos == _used)
                return '\0';

            return _buffer[_pos++];
        }

        private StringBuilder AddField()
        {
            // Builders are reused across rows and the list only grows; _fields, not _values.Count,
            // is the field count of the current row.
            if (_fields == _values.Count)
                _values.Add(new StringBuilder());

            StringBuilder sb = (StringBuilder)_values[_fields++];
            sb.Length = 0;                  // clear the contents
            return sb;
        }

        /// <summary>
        ///   Closes the reader.
        /// </summary>

        public void Close()
        {
            this._r.Close();
        }
    }
}
