using System;

namespace ValteMex.SEUM.Browser.EventProcessors
{
    public class TextDifference
    {
        /// <summary>
        /// New Text
        /// </summary>
        public String AddedText
        {
            get;
            set;
        }

        /// <summary>
        /// Old Text
        /// </summary>
        public String RemovedText
        {
            get;
            set;
        }

        /// <summary>
        /// InsertionIndex
        /// </summary>
        public int Index
        {
            get;
            set;
        }

        public bool IsDifference
        {
            get
            {
                return !String.IsNullOrEmpty(AddedText) || !String.IsNullOrEmpty(RemovedText);
            }
        }

        /// <summary>
        /// Finds a single edit between two strings, assuming one replaced, inserted or deleted
        /// span. Both arguments must be non-null.
        /// </summary>
        public static TextDifference GetTextDifference(String originalText, String newText)
        {
            var returnDifference = new TextDifference();
            returnDifference.AddedText = String.Empty;
            returnDifference.RemovedText = String.Empty;

            int originalLength = originalText.Length;
            int newLength = newText.Length;
            if (originalLength == newLength)
            {
                //the text is the same length so it was either replaced or nothing has changed
                int i;
                for (i = 0; i < originalLength; i++)
                {
                    if (originalText[i] != newText[i])
                    {
                        break;
                    }
                }
                // Equal lengths: the span from the first to the last differing character is
                // reported, e.g. "cat"→"cut" gives Removed "a", Added "u", Index 1, and
                // "amy"→"bob" gives Removed "amy", Added "bob", Index 0. Identical text leaves
                // both empty.
                if (i < originalLength)
                {
                    int end = originalLength;
                    while (originalText[end - 1] == newText[end - 1])
                    {
                        end--;
                    }
                    returnDifference.RemovedText = originalText.Substring(i, end - i);
                    returnDifference.AddedText = newText.Substring(i, end - i);
                    returnDifference.Index = i;
                }
            }
            else if (originalLength < newLength)
            {
                //character was added
                int i;
                for (i = 0; i < originalLength; i++)
                {
                    if (originalText[i] != newText[i])
                    {
                        break;
                    }
                }

                // Longer text: the inserted span at the first mismatch, or at the end when the old
                // text is a prefix, e.g. "ab"→"abc" gives Added "c", Index 2, and "hi "→"hi there"
                // gives Added "there", Index 3.
                returnDifference.AddedText = newText.Substring(i, newLength - originalLength);
                returnDifference.Index = i;
            }
            else
            {
                //character was removed or text was changed then something was added
                //look for where the left side of the original string and new string differ
                int i;
                for (i = 0; (i < originalLength) && (i < newLength); i++)
                {
                    if (originalText[i] != newText[i])
                    {
                        break;
                    }
                }
                int leftDifferenceIndex = i;

                //look for where the right side of the original string and new string differ
                for (i = 0; (i < originalLength) && (i < newLength) && ((leftDifferenceIndex + i) < newLength); i++)
                {
                    if (originalText[originalLength - i - 1] != newText[newLength - i - 1])
                    {
                        break;
                    }
                }
                int rightDifferenceIndex = i;

                returnDifference.Index = leftDifferenceIndex;
                // Example: "abcd"→"ad" gives left 1, right 1, Removed "bc", Added "", Index 1.
                returnDifference.RemovedText = originalText.Substring(leftDifferenceIndex,
                                                                      originalLength -
                                                                      (leftDifferenceIndex + rightDifferenceIndex));
                returnDifference.AddedText = newText.Substring(leftDifferenceIndex,
                                                               newLength -
                                                               (leftDifferenceIndex + rightDifferenceIndex));
            }

            return returnDifference;
        }
    }
}
