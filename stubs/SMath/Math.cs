// A stand-in for the host program's plug-in API, SMath.Math and SMath.Math.Numeric: the evaluation of
// a block's input. It knows quoted strings, numbers and matrices such as [1, 2; 3, 4], whose
// elements may be matrices themselves.
using System;
using System.Collections.Generic;
using System.Globalization;
using SMath.Math.Numeric;

namespace SMath.Math
{
    /// <summary>
    /// The worksheet's store: FileName is the worksheet's file, null while it is not saved.
    /// </summary>
    public class Store
    {
        public string FileName;
    }

    public class Entry
    {
        readonly string text;

        Entry(string text)
        {
            this.text = text;
        }

        public static Entry Create(string terms)
        {
            return new Entry(terms ?? "");
        }

        public override string ToString()
        {
            return text;
        }
    }

    public static class Computation
    {
        /// <summary>
        /// Prepares an entry for its calculation: the spaces around it are dropped.
        /// </summary>
        public static Entry Preprocessing(Entry entry, Store store)
        {
            return Entry.Create(entry.ToString().Trim());
        }
    }

    public static class TermsConverter
    {
        /// <summary>
        /// The stand-in's terms hold plain text, so a text needs no decoding.
        /// </summary>
        public static string DecodeText(string text)
        {
            return text;
        }
    }

    public static class Expression
    {
        /// <summary>
        /// A quoted string gives a TDouble, a number a TDouble, a matrix a TMatrix, and an empty
        /// entry a value that is none of them. Anything else cannot be evaluated.
        /// </summary>
        public static TNumber Calculate(Entry entry, Store store)
        {
            string text = entry.ToString();
            int position = 0;
            if (text.Trim().Length == 0) { return new TNumber(null); }
            TNumber value = Parse(text, ref position);
            SkipSpaces(text, ref position);
            if (position != text.Length) { throw new FormatException("Cannot evaluate: " + text); }
            return value;
        }

        static void SkipSpaces(string text, ref int position)
        {
            while (position < text.Length && char.IsWhiteSpace(text[position])) { position++; }
        }

        static TNumber Parse(string text, ref int position)
        {
            SkipSpaces(text, ref position);
            if (position >= text.Length) { throw new FormatException("A value is missing: " + text); }
            if (text[position] == '"')
            {
                int end = text.IndexOf('"', position + 1);
                if (end < 0) { throw new FormatException("A string is not closed: " + text); }
                position = end + 1;
                return new TNumber(new TDouble(double.NaN));
            }
            if (text[position] == '[')
            {
                List<List<TNumber>> rows = new List<List<TNumber>> { new List<TNumber>() };
                position++;
                while (true)
                {
                    rows[rows.Count - 1].Add(Parse(text, ref position));
                    SkipSpaces(text, ref position);
                    char separator = position < text.Length ? text[position++] : '\0';
                    if (separator == ';') { rows.Add(new List<TNumber>()); }
                    else if (separator == ']') { break; }
                    else if (separator != ',') { throw new FormatException("A matrix is not closed: " + text); }
                }
                TNumber[,] unit = new TNumber[rows.Count, rows[0].Count];
                for (int i = 0; i < rows.Count; i++)
                {
                    if (rows[i].Count != rows[0].Count) { throw new FormatException("The rows differ in length: " + text); }
                    for (int j = 0; j < rows[i].Count; j++) { unit[i, j] = rows[i][j]; }
                }
                return new TNumber(new TMatrix(unit));
            }
            int start = position;
            while (position < text.Length && "0123456789.eE+-".IndexOf(text[position]) >= 0) { position++; }
            return new TNumber(new TDouble(double.Parse(text.Substring(start, position - start), CultureInfo.InvariantCulture)));
        }
    }
}

namespace SMath.Math.Numeric
{
    /// <summary>
    /// A value of the worksheet.
    /// </summary>
    public abstract class TObject
    {
        public abstract double ToDouble();
    }

    /// <summary>
    /// The result of an evaluation and the element of a matrix: obj is its value.
    /// </summary>
    public class TNumber
    {
        public readonly TObject obj;

        public TNumber(TObject obj)
        {
            this.obj = obj;
        }
    }

    public class TDouble : TObject
    {
        readonly double value;

        public TDouble(double value)
        {
            this.value = value;
        }

        public override double ToDouble()
        {
            return value;
        }
    }

    public class TMatrix : TObject
    {
        /// <summary>
        /// The elements, by row and column.
        /// </summary>
        public readonly TNumber[,] unit;

        public TMatrix(TNumber[,] unit)
        {
            this.unit = unit;
        }

        public TNumber this[int row, int column]
        {
            get { return unit[row, column]; }
        }

        public override double ToDouble()
        {
            throw new InvalidCastException("A matrix is not a number.");
        }
    }
}
