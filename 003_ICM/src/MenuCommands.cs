/*
 * Provides one shared set of WPF routed commands for the application's menu: exit, help, several
 * sorts, saving a sequence, awards, unhiding, and moving between groups. A static constructor
 * builds each command once, with its menu text, command name, owner type and key gestures, and
 * stores it in a private static field. Read-only static properties return those same instances.
 * The runtime runs the static constructor before any static member is first read, so a caller
 * never sees an unset command. A RoutedUICommand has no handler of its own, so whatever performs
 * these actions must be attached through a command binding.
 */
using System.Windows.Input;

namespace ICM
{
    public class MenuCommands
    {
        static MenuCommands()
        {
            // Each command gets its own new gesture collection, so adding a key to one command
            // cannot change another.
            InputGestureCollection menuExitKeys = new InputGestureCollection();
            // Escape with no modifier triggers Exit, and the third argument is the text shown for
            // that shortcut.
            menuExitKeys.Add(new KeyGesture(Key.Escape, ModifierKeys.None, "Esc"));
            m_CmdExit = new RoutedUICommand("Exit", "Exit", typeof(MenuCommands), menuExitKeys);

            InputGestureCollection menuHelpKeys = new InputGestureCollection();
            // Instead of a real key, Help and most of the sort, sequence and unhide commands get a
            // gesture built from Key.None with no modifier and empty display text.
            menuHelpKeys.Add(new KeyGesture(Key.None, ModifierKeys.None, ""));
            m_CmdHelp = new RoutedUICommand("Help", "Help", typeof(MenuCommands), menuHelpKeys);

            InputGestureCollection menuEditScoresKeys = new InputGestureCollection();
            menuEditScoresKeys.Add(new KeyGesture(Key.None, ModifierKeys.None, ""));
            m_CmdSortScores = new RoutedUICommand("Sort by Scores", "SortScores", typeof(MenuCommands), menuEditScoresKeys);

            InputGestureCollection menuEditSortVoteKeysA = new InputGestureCollection();
            menuEditSortVoteKeysA.Add(new KeyGesture(Key.None, ModifierKeys.None, ""));
            m_CmdSortVotesAsc = new RoutedUICommand("Sort by Votes Ascending", "SortVotesAsc", typeof(MenuCommands), menuEditSortVoteKeysA);

            InputGestureCollection menuEditSortVoteKeysD = new InputGestureCollection();
            menuEditSortVoteKeysD.Add(new KeyGesture(Key.None, ModifierKeys.None, ""));
            m_CmdSortVotesDesc = new RoutedUICommand("Sort by Votes Descending", "SortVotesDesc", typeof(MenuCommands), menuEditSortVoteKeysD);

            InputGestureCollection menuEditSortRandomKeys = new InputGestureCollection();
            menuEditSortRandomKeys.Add(new KeyGesture(Key.None, ModifierKeys.None, ""));
            // The visible label "Original Sequence" and the command name "SortRandom" differ, so
            // look commands up by name, not by label.
            m_CmdSortRandom = new RoutedUICommand("Original Sequence", "SortRandom", typeof(MenuCommands), menuEditSortRandomKeys);

            InputGestureCollection menuEditSequenceKeys = new InputGestureCollection();
            menuEditSequenceKeys.Add(new KeyGesture(Key.None, ModifierKeys.None, ""));
            m_CmdSaveSequence = new RoutedUICommand("Save Current Sequence", "SaveSequence", typeof(MenuCommands), menuEditSequenceKeys);

            InputGestureCollection menuEditAwardsKeys = new InputGestureCollection();
            // F12 alone triggers Assign Award.
            menuEditAwardsKeys.Add(new KeyGesture(Key.F12, ModifierKeys.None, "F12"));
            m_CmdAwards = new RoutedUICommand("Assign Award", "Awards", typeof(MenuCommands), menuEditAwardsKeys);

            InputGestureCollection menuEditUnhideKeys = new InputGestureCollection();
            menuEditUnhideKeys.Add(new KeyGesture(Key.None, ModifierKeys.None, ""));
            m_CmdUnhide = new RoutedUICommand("Display Hidden", "Unhide", typeof(MenuCommands), menuEditUnhideKeys);

            InputGestureCollection menuEditPriorSubgroupKeys = new InputGestureCollection();
            // Ctrl+Left and Ctrl+Up both trigger the prior-group command, but only the first
            // gesture has display text.
            menuEditPriorSubgroupKeys.Add(new KeyGesture(Key.Left, ModifierKeys.Control, "Ctrl + <-"));
            menuEditPriorSubgroupKeys.Add(new KeyGesture(Key.Up, ModifierKeys.Control, ""));
            m_CmdPriorSubgroup = new RoutedUICommand("<< Prior Group", "PriorSubgroup", typeof(MenuCommands), menuEditPriorSubgroupKeys);

            InputGestureCollection menuEditNextSubgroupKeys = new InputGestureCollection();
            // Ctrl+Right and Ctrl+Down both trigger the next-group command, mirroring the
            // prior-group pair.
            menuEditNextSubgroupKeys.Add(new KeyGesture(Key.Right, ModifierKeys.Control, "Ctrl + ->"));
            menuEditNextSubgroupKeys.Add(new KeyGesture(Key.Down, ModifierKeys.Control, ""));
            m_CmdNextSubgroup = new RoutedUICommand("Next Group >>", "NextSubgroup", typeof(MenuCommands), menuEditNextSubgroupKeys);
        }

        /// <summary>
        /// These fields are assigned only in the static constructor and have no setters. Every
        /// caller therefore shares one instance per command, which matters because a command
        /// binding is matched against the same command object.
        /// </summary>
        private static RoutedUICommand m_CmdExit;
        private static RoutedUICommand m_CmdAwards;
        private static RoutedUICommand m_CmdHelp;
        private static RoutedUICommand m_CmdPriorSubgroup;
        private static RoutedUICommand m_CmdNextSubgroup;

        private static RoutedUICommand m_CmdSortScores;
        private static RoutedUICommand m_CmdSortVotesAsc;
        private static RoutedUICommand m_CmdSortVotesDesc;
        private static RoutedUICommand m_CmdSortRandom;
        private static RoutedUICommand m_CmdSaveSequence;
        private static RoutedUICommand m_CmdUnhide;

        /// <summary>
        /// Each property returns the cached instance and never creates a new one, so repeated reads
        /// give the identical command.
        /// </summary>
        public static RoutedUICommand CmdExit
        {
            get
            {
                return m_CmdExit;
            }
        }

        public static RoutedUICommand CmdHelp
        {
            get
            {
                return m_CmdHelp;
            }
        }

        public static RoutedUICommand CmdSortScores
        {
            get
            {
                return m_CmdSortScores;
            }
        }

        public static RoutedUICommand CmdSortVotesAsc
        {
            get
            {
                return m_CmdSortVotesAsc;
            }
        }

        public static RoutedUICommand CmdSortVotesDesc
        {
            get
            {
                return m_CmdSortVotesDesc;
            }
        }

        public static RoutedUICommand CmdSortRandom
        {
            get
            {
                return m_CmdSortRandom;
            }
        }

        public static RoutedUICommand CmdSaveSequence
        {
            get
            {
                return m_CmdSaveSequence;
            }
        }

        public static RoutedUICommand CmdAwards
        {
            get
            {
                return m_CmdAwards;
            }
        }

        /// <summary>
        /// The prior- and next-group commands are the only ones carrying two gestures each, so one
        /// binding to either command covers both of its arrow keys.
        /// </summary>
        public static RoutedUICommand CmdPriorSubgroup
        {
            get
            {
                return m_CmdPriorSubgroup;
            }
        }

        public static RoutedUICommand CmdNextSubgroup
        {
            get
            {
                return m_CmdNextSubgroup;
            }
        }

        /// <summary>
        /// Like the other properties, this returns the instance built in the static constructor,
        /// which is labelled "Display Hidden".
        /// </summary>
        public static RoutedUICommand CmdUnhide
        {
            get
            {
                return m_CmdUnhide;
            }
        }
    }
}
