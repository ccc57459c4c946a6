using System.Linq;
using BatteryOnPC.Core.Models;

namespace BatteryOnPC.Core.Monitoring;

/// <summary>
/// Conversion du relevé brut (contrôleurs pouvant disparaître et réapparaître d'une lecture à l'autre)
/// en état stable, puis détection des transitions (connexion, déconnexion confirmée, passage à pleine
/// charge, batterie faible) et sélection de la batterie affichée dans l'icône de zone de notification
/// (toujours la plus basse).
/// </summary>
public sealed class ControllerMonitor
{
    // Un Bluetooth qui se reconnecte dans la foulée annonce "déconnexion" + "connexion" en rafale, ce
    // qui est du bruit plutôt qu'un événement. La connexion n'est donc notifiée qu'une fois établie
    // (pourcentage lu, câble ou charge) ou après ce délai d'attente, et annulée si la manette disparaît
    // entre-temps.
    public static readonly TimeSpan ConnectGrace = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Controllers still treated as connected, including ones missing from recent polls until they
    /// reach DisconnectConfirm consecutive misses. _miss holds the current miss count for each key.
    /// </summary>
    private readonly Dictionary<string, ControllerInfo> _stable = new();
    private readonly Dictionary<string, int> _miss = new();
    private Dictionary<string, ControllerInfo> _prevControllers = new();
    private bool _firstPoll = true;

    /// <summary>
    /// _fullNotified marks a full episode that has already been handled. _seenBelowFull requires a
    /// reading strictly between 0 and 100 before a Full event can fire.
    /// </summary>
    private readonly HashSet<string> _fullNotified = new();
    private readonly HashSet<string> _seenBelowFull = new();
    private readonly HashSet<string> _lowNotified = new();
    private readonly Dictionary<string, DateTimeOffset> _lastRemind = new();

    // Compteur de confirmation : nombre de relevés CONSÉCUTIFS sous le seuil avant d'alerter (anti
    // faux-positif), remis à zéro dès qu'une lecture repasse au-dessus ou que la manette se recharge.
    private readonly Dictionary<string, int> _lowStreak = new();

    /// <summary>
    /// Kind is fixed when the controller first appears, so a controller found at startup stays
    /// Detected even if it is confirmed on a later poll.
    /// </summary>
    private readonly record struct PendingConnect(BatteryEventKind Kind, DateTimeOffset Since);

    private readonly Dictionary<string, PendingConnect> _pendingConnect = new();
    private readonly HashSet<string> _connectNotified = new();

    /// <summary>vrai tant qu'un contrôleur que l'on croyait connecté n'a pas encore manqué assez de
    /// relevés consécutifs pour être retenu comme vraiment déconnecté.</summary>
    public bool HasPendingDisconnect
        => _miss.Values.Any(v => v > 0);

    /// <summary>
    /// True when a wireless controller with Basic set still has no percentage reading.
    /// </summary>
    public static bool AnyUnread(IReadOnlyList<ControllerInfo> controllers)
        => controllers.Any(c => c.Percent == null && c.Basic && !c.Wired);

    /// <summary>Un relevé bref peut ne pas répondre pour un contrôleur pourtant bien connecté. On
    /// attend donc plusieurs relevés manqués d'affilée avant de le déclarer déconnecté et avant de
    /// notifier la déconnexion (anti faux-positif).</summary>
    public MonitorResult Update(IReadOnlyList<ControllerInfo> raw, MonitorOptions options, DateTimeOffset now)
    {
        // If raw repeats a key, the last entry wins.
        var rawMap = new Dictionary<string, ControllerInfo>();
        foreach (var c in raw)
        {
            rawMap[c.Key] = c;
        }

        foreach (var (key, c) in rawMap)
        {
            // Any appearance resets the miss count, so misses only count when they are
            // consecutive.
            _miss[key] = 0;
            _stable[key] = c;
        }

        foreach (var key in _stable.Keys.ToList())
        {
            if (!rawMap.ContainsKey(key))
            {
                // With DisconnectConfirm = 3, a missing controller is kept with its last reading
                // for two polls and dropped on the third. A value of 1 or less drops it on the
                // first miss.
                var next = _miss.GetValueOrDefault(key) + 1;
                _miss[key] = next;
                if (next >= options.DisconnectConfirm)
                {
                    _stable.Remove(key);
                    _miss.Remove(key);
                }
            }
        }

        // This list includes unconfirmed-missing controllers, so events and PickPrimary still see
        // them.
        var controllers = _stable.Values.ToList();
        var events = new List<BatteryEvent>();

        EmitConnectionAndFull(controllers, options, now, events);
        CheckLowBattery(controllers, options, now, events);

        return new MonitorResult(controllers, events, PickPrimary(controllers));
    }

    private void EmitConnectionAndFull(IReadOnlyList<ControllerInfo> controllers, MonitorOptions options,
        DateTimeOffset now, List<BatteryEvent> events)
    {
        var current = new Dictionary<string, ControllerInfo>();
        foreach (var c in controllers)
        {
            current[c.Key] = c;
        }

        if (options.NotifyConnect)
        {
            foreach (var (key, cNow) in current)
            {
                // Only keys absent from the previous poll start a pending connection.
                // _connectNotified and the pending entry stop a second one while the controller
                // stays.
                if (!_prevControllers.ContainsKey(key) && !_connectNotified.Contains(key)
                    && !_pendingConnect.ContainsKey(key))
                {
                    _pendingConnect[key] = new PendingConnect(
                        _firstPoll ? BatteryEventKind.Detected : BatteryEventKind.Connected, now);
                }
            }

            foreach (var key in _pendingConnect.Keys.ToList())
            {
                // The controller vanished before it was confirmed, so the pending connection is
                // cancelled silently. No connect or disconnect event is raised for it.
                if (!current.TryGetValue(key, out var cNow))
                {
                    _pendingConnect.Remove(key);
                    continue;
                }

                var pending = _pendingConnect[key];
                // A percentage of 0 does not count as established, because 0 means an unreadable
                // value. Such a controller waits out ConnectGrace instead.
                var established = (cNow.Percent is > 0) || cNow.Wired || cNow.Charging;
                if (established || now - pending.Since >= ConnectGrace)
                {
                    events.Add(new BatteryEvent(pending.Kind, cNow));
                    _connectNotified.Add(key);
                    _pendingConnect.Remove(key);
                }
            }

            // Disconnected fires only for controllers whose connection was announced, and only
            // after _stable has confirmed the loss.
            foreach (var (key, cPrev) in _prevControllers)
            {
                if (!current.ContainsKey(key) && _connectNotified.Contains(key))
                {
                    events.Add(new BatteryEvent(BatteryEventKind.Disconnected, cPrev));
                }
            }
        }

        foreach (var (key, c) in current)
        {
            if (c.Percent is > 0 and < 100)
            {
                _seenBelowFull.Add(key);
            }

            // A reading of 100 or more while charging is not treated as full unless the Full flag
            // is set.
            var fullNow = c.Full || (c.Percent is >= 100 && !c.Charging);
            if (fullNow)
            {
                // Add returns false while an episode is already handled, so only one event fires
                // per full episode. A controller going from 85 to 100 raises Full; a controller
                // already at 100 on the first poll does not.
                if (_fullNotified.Add(key) && !_firstPoll && _seenBelowFull.Contains(key))
                {
                    events.Add(new BatteryEvent(BatteryEventKind.Full, c));
                }

                // Clearing this means the next Full event needs a new drop below 100.
                _seenBelowFull.Remove(key);
            }
            else
            {
                _fullNotified.Remove(key);
            }
        }

        foreach (var key in _fullNotified.Where(k => !current.ContainsKey(k)).ToList())
        {
            _fullNotified.Remove(key);
        }

        foreach (var key in _seenBelowFull.Where(k => !current.ContainsKey(k)).ToList())
        {
            _seenBelowFull.Remove(key);
        }

        // Forgetting departed keys lets a later reconnection be announced again.
        foreach (var key in _connectNotified.Where(k => !current.ContainsKey(k)).ToList())
        {
            _connectNotified.Remove(key);
        }

        // The snapshot is refreshed even when NotifyConnect is off, so turning it on later does
        // not announce every current controller as new.
        _prevControllers = current;
        _firstPoll = false;
    }

    private void CheckLowBattery(IReadOnlyList<ControllerInfo> controllers, MonitorOptions options,
        DateTimeOffset now, List<BatteryEvent> events)
    {
        if (!options.NotifyLow)
        {
            return;
        }

        var threshold = options.LowThreshold;
        // A LowConfirm of 0 or a negative value is treated as 1, which alerts on the first low
        // reading.
        var confirm = Math.Max(1, options.LowConfirm);
        foreach (var c in controllers)
        {
            if (c.Percent is not { } pct || pct == 0) // 0 = illisible (peu de batterie) : on signale déjà "ne répond pas", pas besoin d'alerte basse
            {
                continue;
            }

            var key = c.Key;
            if (pct <= threshold && !c.Charging && !c.Full)
            {
                if (_lowNotified.Contains(key))
                {
                    // With RemindIntervalMinutes = 30, a reminder comes no sooner than 30 minutes
                    // after the first alert or the last reminder.
                    if (options.Remind && (now - _lastRemind.GetValueOrDefault(key)).TotalMinutes >= options.RemindIntervalMinutes)
                    {
                        _lastRemind[key] = now;
                        events.Add(new BatteryEvent(BatteryEventKind.LowReminder, c));
                    }
                }
                else
                {
                    // Pas encore notifié : on exige `confirm` relevés consécutifs sous le seuil avant
                    // d'alerter (anti faux-positif sur une lecture isolée et bruitée du Bluetooth).
                    var streak = _lowStreak.GetValueOrDefault(key) + 1;
                    if (streak >= confirm)
                    {
                        _lowStreak.Remove(key);
                        _lowNotified.Add(key);
                        _lastRemind[key] = now;
                        events.Add(new BatteryEvent(BatteryEventKind.LowBattery, c));
                    }
                    else
                    {
                        _lowStreak[key] = streak;
                    }
                }
            }
            else
            {
                // The streak also resets while charging or full, not only when the reading is
                // above the threshold.
                _lowStreak.Remove(key); // repasse au-dessus du seuil : on repart à zéro pour la prochaine baisse
                // This is hysteresis: with a threshold of 20, the alert re-arms only at 30 or
                // above, or while charging. Readings that bounce between 21 and 29 never alert
                // again.
                if (pct >= threshold + 10 || c.Charging)
                {
                    _lowNotified.Remove(key);
                    _lastRemind.Remove(key);
                }
            }
        }
    }

    /// <summary>Batterie la plus basse connue, utilisée pour l'affichage de l'icône : c'est celle
    /// qu'on veut surtout suivre de près. À défaut de lecture, le premier contrôleur de la liste, pour
    /// que l'icône ne saute pas d'un contrôleur à l'autre.</summary>
    public static ControllerInfo? PickPrimary(IReadOnlyList<ControllerInfo> controllers)
    {
        ControllerInfo? best = null;
        foreach (var c in controllers)
        {
            if (c.Percent is not { } pct)
            {
                continue;
            }

            // Ties keep the earlier controller, which keeps the icon from flipping between equal
            // readings.
            if (best is null || pct < best.Percent)
            {
                best = c;
            }
        }

        return best ?? controllers.FirstOrDefault();
    }
}
