namespace GUISystem
{
    /// <summary>
    /// Mimics a Dictionary&lt;char, U&gt; with no garbage, for BitmapFont's characters: an intDictionary keyed by the char's code.
    /// </summary>
    public class CharDictionary<U> : intDictionary<U>
    {
    }
}
