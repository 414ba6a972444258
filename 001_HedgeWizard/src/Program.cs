namespace HedgeWizard
{
#if WINDOWS || XBOX || DESKTOPGL
	static class Program
	{
		private static void Main(string[] args)
		{
			using (HedgeWizard game = new HedgeWizard())
			{
				game.Run();
			}
		}
	}
#endif
}
