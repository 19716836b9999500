/*
 * Exposes outfits as string arrays and looks up an outfit index for a uid.
 */
using System.Collections.Generic;

namespace lanlara.src.EventManagers.eventBehavior.Shared
{
    public interface IOutfitWardrobe
    {
        List<string[]> Wardrobe { get; }

        int OutfitIndexOf(string uid);
    }
}
