using System;
namespace Helper {
    public static class ConsoleHelper {
        public static void AskToContinue(){
            // Drain earlier keystrokes so they cannot skip this pause.
            ClearConsoleBuffer();
            Console.WriteLine("Press any key to continue...");
            Console.ReadKey();
            Console.WriteLine();
        }

        // If defaultAnswer is equal to true, then pressing the Enter key will return true,
        // and pressing the key n (or N) will return false.
        // If defaultAnswer is equal to false, then pressing the Enter key will return false,
        // and pressing the key y (or Y) will return true.
        public static bool AskForConfirmation(string message, bool defaultAnswer){
            ClearConsoleBuffer();
            string optionDefaultIsTrue  = "[Y/n]";
            string optionDefaultIsFalse = "[y/N]";
            string printQn = (defaultAnswer == true) ? optionDefaultIsTrue : optionDefaultIsFalse;
            Console.WriteLine($"{message} ({printQn} then press enter)");
            char userInput = '\0';
            try {
                // An empty line throws on the index and closed input gives null; both leave '\0'.
                // Only the first character counts, so "yes" returns true.
                userInput = Console.ReadLine()[0];
            } catch (Exception){ // Enter Key Pressed
                // Do nothing
            }
            Console.WriteLine();

            if (userInput == 'Y' || userInput == 'y') {
                return true;
            }
            else if (userInput == 'N' || userInput == 'n'){
                return false;
            }
            // Reached for Enter, closed input, or any other first character.
            return defaultAnswer;
        }

        // Clear the console buffer to prevent double read input from user
        private static void ClearConsoleBuffer(){
            while(Console.KeyAvailable){
                Console.ReadKey(false);
            }
        }
    }
}
