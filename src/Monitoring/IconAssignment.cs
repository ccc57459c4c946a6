using System.Linq;
using BatteryOnPC.Core.Models;

namespace BatteryOnPC.Core.Monitoring;

/// <summary>
/// Affectation des icônes de la zone de notification aux contrôleurs. Chaque icône possède un
/// propriétaire persistant : l'identité du contrôleur qui l'a occupée en premier. Tant que ce
/// contrôleur est présent, son icône le suit. S'il disparaît, le slot garde cette identité, pour que le
/// même contrôleur y revienne ensuite ; un propriétaire réduit au modèle seul peut être repris par un
/// contrôleur de ce modèle.
/// </summary>
public static class IconAssignment
{
    /// <summary>
    /// Attribue un contrôleur à chaque slot existant de <paramref name="owners"/> (entrée/sortie, une
    /// entrée par icône). <paramref name="shownBefore"/> est l'identité affichée par chaque icône au tour
    /// précédent, rafraîchie en place en fin d'appel.
    /// </summary>
    /// <returns>Un contrôleur par slot (null = aucun contrôleur pour ce slot) ; <paramref name="owners"/>
    /// est mis à jour en place avec l'identité exacte des contrôleurs retrouvés et celle des contrôleurs
    /// placés dans un slot sans propriétaire.</returns>
    public static ControllerInfo?[] Assign(IReadOnlyList<ControllerInfo> controllers,
        IList<string?> owners, IList<string?> shownBefore)
    {
        // Each index is one tray icon, so both lists must line up.
        if (owners.Count != shownBefore.Count)
        {
            throw new ArgumentException("owners et shownBefore doivent avoir une entrée par icône.");
        }

        var byIdentity = new Dictionary<string, ControllerInfo>(StringComparer.Ordinal);
        var listOrder = new List<string>();
        foreach (var c in controllers)
        {
            // When identities repeat, the first position in the list is kept. A later duplicate
            // replaces the entry only if it brings a reading the first lacked.
            if (!byIdentity.TryGetValue(c.Identity, out var existing))
            {
                byIdentity[c.Identity] = c;
                listOrder.Add(c.Identity);
            }
            else if (existing.Percent is null && c.Percent is not null)
            {
                byIdentity[c.Identity] = c;
            }
        }

        var slots = new ControllerInfo?[owners.Count];
        var taken = new HashSet<string>(StringComparer.Ordinal);

        for (var i = 0; i < owners.Count; i++)
        {
            var id = owners[i];
            // If the same owner appears in two slots, only the first of them is filled by it.
            if (id is null || taken.Contains(id))
            {
                continue;
            }

            // An owner equal to its own ModelOf value is a model-only owner. It takes the first
            // untaken controller of that model that no slot owns exactly, in list order.
            if (!byIdentity.TryGetValue(id, out var found) && ControllerInfo.ModelOf(id) == id)
            {
                // Propriétaire réduit au modèle seul : un contrôleur de ce modèle, pas encore placé ni
                // propriétaire exact d'un autre slot, peut reprendre le slot.
                found = listOrder
                    .Where(x => !taken.Contains(x) && !owners.Contains(x) && ControllerInfo.ModelOf(x) == id)
                    .Select(x => byIdentity[x])
                    .FirstOrDefault();
            }

            if (found is not null)
            {
                slots[i] = found;
                taken.Add(found.Identity);
                // A model-only owner is upgraded to the exact identity, so later rounds follow
                // that exact controller.
                owners[i] = found.Identity;  // l'identité exacte reconnue — plus riche que si c'était le modèle seul
            }
        }

        for (var i = 0; i < owners.Count; i++)
        {
            if (slots[i] is not null)
            {
                continue;
            }

            // Slot sans propriétaire retrouvé : on reprend le contrôleur qu'affichait ce slot au tour
            // précédent s'il est encore disponible, plutôt que d'y placer un autre contrôleur.
            var prev = shownBefore[i];
            // Only slots that the owner pass left empty reach this step: no owner, a repeated owner,
            // or an owner not found.
            if (prev is not null && !taken.Contains(prev) && byIdentity.TryGetValue(prev, out var same))
            {
                slots[i] = same;
                taken.Add(prev);
            }
        }

        // Unread controllers sort last. OrderBy is stable, so equal percentages keep list order.
        var toPlace = listOrder
            .Where(id => !taken.Contains(id))
            .Select(id => byIdentity[id])
            .OrderBy(c => c.Percent ?? int.MaxValue)
            .ToList();

        var nextNew = 0;
        // Controllers beyond the number of slots get no icon.
        for (var i = 0; i < owners.Count && nextNew < toPlace.Count; i++)
        {
            if (slots[i] is null)
            {
                var c = toPlace[nextNew++];
                slots[i] = c;
                taken.Add(c.Identity);
                // A slot that keeps an absent owner lends its place without losing that owner, so
                // the owner gets its icon back when it returns.
                owners[i] ??= c.Identity;
            }
        }

        // Identité affichée par chaque slot une fois l'attribution du tour faite, pour le tour suivant.
        for (var i = 0; i < owners.Count; i++)
        {
            shownBefore[i] = slots[i]?.Identity;
        }

        return slots;
    }

    /// <summary>
    /// Modèles représentés par au moins deux identités distinctes, parmi les contrôleurs lus et les
    /// propriétaires d'icônes. Un propriétaire réduit au modèle seul n'est pas compté si ce modèle est
    /// déjà connu.
    /// </summary>
    public static HashSet<string> SharedModels(IEnumerable<ControllerInfo> controllers,
        IEnumerable<string?> owners)
    {
        var idsByModel = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);

        // Identities are grouped by ModelOf with ordinal comparison; a set ignores repeats.
        void Add(string identity)
        {
            var model = ControllerInfo.ModelOf(identity);
            if (!idsByModel.TryGetValue(model, out var ids))
            {
                idsByModel[model] = ids = new HashSet<string>(StringComparer.Ordinal);
            }

            ids.Add(identity);
        }

        foreach (var c in controllers)
        {
            Add(c.Identity);
        }

        foreach (var identity in owners)
        {
            if (identity is null)
            {
                continue;
            }

            // A model-only owner adds nothing once that model is known. Without this check, one
            // controller plus its own model-only owner would count as two.
            if (ControllerInfo.ModelOf(identity) == identity && idsByModel.ContainsKey(identity))
            {
                continue;
            }

            Add(identity);
        }

        return idsByModel
            .Where(kv => kv.Value.Count >= 2)
            .Select(kv => kv.Key)
            .ToHashSet(StringComparer.Ordinal);
    }
}
