/*
 * Holds one reviewer's critique of an image: who reviewed it and when, free-text comments, and up
 * to six numeric slider ratings, plus derived values for a WPF view to bind to. A rating of zero
 * means it was not given, so it is left out of SliderAverage and its Visibility property
 * collapses. FontSize and CritiqueMaxWidth dereference ImageController, so it must be assigned
 * before a view reads them.
 */
using System;
using System.Windows;
using System.Windows.Controls.Primitives;

namespace ICM
{
    public class CritiqueItem 
    {
        public int ImageId { get; set; } = 0;

        public string ReviewerName { get; set; }

        public DateTime ReviewDate { get; set; }

        public string ReviewerDisplay
        {
            get
            {
                // The d format specifier gives the short date pattern of the current culture, so
                // the text differs between locales.
                return $"Reviewed by: {ReviewerName}, {ReviewDate:d}";
            }
        }

        public string StandardComments { get; set; }

        public string Comment { get; set; }

        public string SliderText { get; set; }

        public float Composition { get; set; } = 0;

        public float Uniqueness { get; set; } = 0;

        public float SubjectInterest { get; set; } = 0;

        public float Style { get; set; } = 0;

        public float Technique { get; set; } = 0;

        public float Score { get; set; } = 0;

        /// <summary>
        /// Averages only the ratings above zero, including Score. For example, Composition 4 and
        /// Style 2 with the rest at 0 give 6 / 2 = 3, not 6 / 6 = 1. Negative ratings are skipped
        /// as well.
        /// </summary>
        public float SliderAverage
        {
            get
            {
                float dAvg = 0;

                dAvg = 0;
                int nCnt = 0;

                if (Composition > 0)
                {
                    nCnt += 1;
                    dAvg += Composition;
                }

                if (Uniqueness > 0)
                {
                    nCnt += 1;
                    dAvg += Uniqueness;
                }

                if (SubjectInterest > 0)
                {
                    nCnt += 1;
                    dAvg += SubjectInterest;
                }

                if (Style > 0)
                {
                    nCnt += 1;
                    dAvg += Style;
                }

                if (Technique > 0)
                {
                    nCnt += 1;
                    dAvg += Technique;
                }

                if (Score > 0)
                {
                    nCnt += 1;
                    dAvg += Score;
                }

                // This guard avoids dividing by zero; when no rating is positive, the sum stays 0
                // and 0 is returned.
                if (nCnt > 0)
                {
                    dAvg = dAvg / nCnt;
                }

                return dAvg;
            }
        }

        /// <summary>
        /// Not counted in SliderAverage; it is shown on its own and only when it is nonzero.
        /// </summary>
        public float JudgesRealScore { get; set; }= 0;

        public string StdCmts { get; set; }

        #region ViewBindings
        public Visibility CompositionVisibility
        {
            get
            {
                // Only an exact zero collapses the row, so a negative rating stays visible even
                // though SliderAverage ignores it.
                if (Composition == 0)
                    return Visibility.Collapsed;                
                return Visibility.Visible;
            }
        }

        public Visibility UniquenessVisibility
        {
            get
            {
                if (Uniqueness == 0)
                    return Visibility.Collapsed;
                return Visibility.Visible;
            }
        }

        public Visibility SubjectInterestVisibility
        {
            get
            {
                if (SubjectInterest == 0)
                    return Visibility.Collapsed;
                return Visibility.Visible;
            }
        }

        /// <summary>
        /// These are display labels for the six ratings. SliderAverageVisibility compares
        /// Slider6Name to the literal "Overall Rating", so changing this default changes when the
        /// average is shown.
        /// </summary>
        public string Slider1Name { get; set; } = "Composition";

        public string Slider2Name { get; set; } = "Creativity and Originality";

        public string Slider3Name { get; set; } = "Relevance to Theme, Interesting Subject";

        public string Slider4Name { get; set; } = "Emotional Impact";

        public string Slider5Name { get; set; } = "Technical Proficiency, Use of Color and Light";

        public string Slider6Name { get; set; } = "Overall Rating";

        public Visibility StyleVisibility
        {
            get
            {
                if (Style == 0)
                    return Visibility.Collapsed;
                return Visibility.Visible;
            }
        }

        public Visibility TechniqueVisibility
        {
            get
            {
                if (Technique == 0)
                    return Visibility.Collapsed;
                return Visibility.Visible;
            }
        }

        public Visibility ScoreVisibility
        {
            get
            {
                if (Score == 0)
                    return Visibility.Collapsed;
                return Visibility.Visible;

            }
        }
        
        public Visibility SliderAverageVisibility
        {
            get
            {
                // The average is hidden when nothing is rated. It is also hidden when Score is
                // positive and the sixth label is the default, so Score 7 with default names shows
                // the Score row instead of the average.
                if (SliderAverage == 0 || (Score > 0 && Slider6Name == "Overall Rating"))
                    return Visibility.Collapsed;
                return Visibility.Visible;
            }
        }

        public Visibility JudgesRealScoreVisibility
        {
            get
            {
                if (JudgesRealScore == 0) 
                    return Visibility.Collapsed;
                return Visibility.Visible;
            }
        }

        public ImageController ImageController { get; set; }

        public double FontSize
        {
            get
            {
                if (ImageController.ShowWindow == null)
                    return ImageController.CaptionFontSize;
                // Scales an 18-point size by window width relative to 1024, so a 1536-wide window
                // gives 27. With no show window, the caption font size is used.
                return ImageController.ShowWindow.ActualWidth / 1024 * 18;
            }
        }

        public double CritiqueMaxWidth
        {
            get
            {
                if (ImageController.ShowWindow == null)
                    return 400;
                // Limits the critique to 40% of the window width, so 1024 gives 409.6. A fixed 400
                // is used when there is no show window.
                return ImageController.ShowWindow.ActualWidth * 0.4;
            }
        }
        #endregion
    }
}
