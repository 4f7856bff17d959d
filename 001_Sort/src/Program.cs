/*
 * Sorts the lines of a text file by a key, drops blank lines and writes the result out. Main reads
 * every line of the file named by the first argument and passes the whole array to Quicksort,
 * which reorders it in place. Main then copies the non-blank lines into a shrunk array. The output
 * goes to the second argument's path when one is given and otherwise overwrites the input. A
 * line's key is its trimmed text up to the first '=' when that sign is not at its start, so "b=2"
 * sorts as "b".
 */
using System;
using System.IO;
using System.Timers;

namespace Sort
{
    class Program
    {
        /// <summary>
        /// Sorts elements[left..right] in place with a Hoare-style partition around the middle
        /// element's key and returns the same array; keys compare with string.CompareTo, which is
        /// culture-aware.
        /// </summary>
        public static string[] Quicksort(string[] elements, int left, int right)
        {
            // An empty array returns at once; otherwise left and right must be valid indexes into
            // it.
            if (elements.Length == 0)
            {
                return elements;
            }
            int i = left, j = right;
            string x = "",y="";
            
            string pivot = elements[(left + right) / 2].Trim();
            // IndexOf returns 0 for a leading '=', which fails this test, so "=x" keeps its whole
            // text as its key.
            if (pivot.IndexOf('=') > 0)
            {
                pivot = pivot.Trim().Substring(0, pivot.IndexOf('='));
            }
            else
            {
                pivot = pivot.Trim();
            }
            while (i <= j)
            {
                // Do Left
                x = elements[i].Trim();
                // As for the pivot, the key is cut where '=' stands in the trimmed line.
                if (elements[i].Trim().IndexOf('=') > 0)
                {
                    x = elements[i].Trim().Substring(0, elements[i].Trim().IndexOf('='));
                }
                
                try
                {
                    // Advances i past every key that sorts before the pivot key.
                    while (x.CompareTo(pivot) < 0)
                    {
                        i++;
                        x = elements[i].Trim();
                        if (elements[i].Trim().IndexOf('=') > 0)
                        {
                            x = elements[i].Trim().Substring(0, elements[i].Trim().IndexOf('='));
                        }

                    }
                }
                catch (Exception)
                {
                    throw;
                }
                // Do Right
                y = elements[j].Trim();
                if (elements[j].Trim().IndexOf('=') > 0)
                {
                    y = elements[j].Trim().Substring(0, elements[j].Trim().IndexOf('='));
                }
                try
                {
                    while (y.CompareTo(pivot) > 0)
                    {
                        j--;
                        y = elements[j].Trim();
                        if (elements[j].Trim().IndexOf('=') > 0)
                        {
                            y = elements[j].Trim().Substring(0, elements[j].Trim().IndexOf('='));
                        }
                    }
                }
                catch (Exception)
                {
                    throw;
                }
                // Swap
                if (i <= j)
                {
                    string temp = elements[i];
                    elements[i] = elements[j];
                    elements[j] = temp;

                    i++;
                    j--;
                }
            }
            // Recursive calls
            if (left < j)
            {
                // After partitioning, left..j holds keys not above the pivot and i..right holds
                // keys not below it; a side is sorted only when it spans two or more elements.
                Quicksort(elements, left, j);
            }

            if (i < right)
            {
                Quicksort(elements, i, right);
            }
            return elements;
        }

        static void Main(string[] args)
        {
            string[] file;string[] kept;
            bool found = true;
            file = new string[1];int count = 0;
            try
            {
                // With no arguments, args[0] throws and lands in the same catch, so both failures
                // print the message and skip everything else.
                file = System.IO.File.ReadAllLines(args[0]);
            }
            catch (Exception)
            {
                found = false;
                Console.WriteLine("File Not Found");
            }
            if (found)
            {
                
                // Blank lines are still present here; whitespace-only lines have the key "" and
                // sort to the front.
                file = Quicksort(file, 0, file.Length - 1);
                // kept is sized for the case with no blank lines, and count marks its next free
                // slot.
                kept = new string[file.Length];
                for(int i = 0; i < file.Length; i++)
                {
                    // Lines are copied untrimmed, so their leading and trailing spaces appear in
                    // the output.
                    if (file[i].Trim() != "")
                    {
                        kept[count] = file[i];
                        count++;
                    }
                    
                }
                // Shrinks the buffer to the count non-blank lines actually copied.
                Array.Resize(ref kept, count);
                   
                // With exactly one argument the input file is overwritten; arguments after the
                // second are ignored.
                if (args.Length == 1)
                {
                    File.WriteAllLines(args[0], kept);
                }
                else
                {
                    File.WriteAllLines(args[1], kept);
                }
                  
            }
        }
    }
}
