// Stand-in for XNA's Microsoft.Xna.Framework.GamerServices: there is no sign-in service here, so every player is
// the machine's local profile, named after the user running the game.
using System;

namespace Microsoft.Xna.Framework.GamerServices
{
    public static class Gamer
    {
        public static string LocalProfileName
        {
            get { return Environment.UserName; }
        }
    }
}
