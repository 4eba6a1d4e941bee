namespace Defense
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(string[] args)
        {
            using (DefenseGame game = new DefenseGame())
            {
                game.Run();
            }
        }
    }
}
