using Assets.Scripts.Environment;
using UnityEngine;

namespace ExtremeWeather;

// Takes the sky over for a storm, and gives it back. The storm rises and clears gradually rather
// than switching on and off, and once nothing asks for it any more the sky returns to what it was
// and the game's own settings are handed back.
internal static class WeatherControl
{
    /// <summary>
    /// In weather-value units per second: going from 0 to 3 takes 12 s.
    /// </summary>
    private const float ChangeRate = 0.25f;

    // Something wants the sky darkened. Each effect asks on its own; when more than one does, the
    // strongest request is used, rather than whichever one happened to be checked last.
    private static float? _request;
    // A hurricane's request takes precedence over any other.
    private static float? _hurricaneRequest;

    // Turbulence in the wind, asked for alongside a storm.
    private static bool _turbulenceRequest;

    private static bool _saved;
    private static float _savedWeather, _current = float.NaN; // where the sky is now compared to where it was saved, while it takes more than one frame to get there
    private static bool _savedDynamic, _savedTurbulenceKnown, _savedTurbulence, _returning;

    // A storm gets asked for every frame rather than once, so an effect only ever has to say what
    // it wants, rather than remembering whether it already asked.
    public static void Request(float weather) => _request = _request is { } previous ? Mathf.Max(previous, weather) : weather;
    /// <summary>
    /// The last hurricane request in a frame wins, and it beats any ordinary request.
    /// </summary>
    public static void RequestHurricane(float weather) => _hurricaneRequest = weather;
    public static void RequestTurbulence() => _turbulenceRequest = true;

    // True while the sky has been taken over.
    public static bool Overriding => _saved;

    // True while nothing may change the sky because other players are connected, rather than
    // because the sky is free to be changed: an effect can decide against running at all while
    // this is set, rather than noticing later that there was no storm to report.
    public static bool HeldBack { get; private set; }

    // Whether the world's sky may go somewhere else at all right now: being the host, and either
    // having no other players connected or Share Weather With Players turned on.
    public static bool MayChangeSharedWeather => World.IsHost && (!Valdaren.Shared.Session.OthersPresent || Plugin.ShareWeather.Value);

    // Host, with others connected, and Share Weather With Players on: the host's storm (or
    // turbulence) carries to them rather than being held back.
    public static bool SharingWithOthers => World.IsHost && Valdaren.Shared.Session.OthersPresent && Plugin.ShareWeather.Value;

    // Moves the sky towards wherever an effect asked for it, one frame's worth at a time, and back
    // to where it was once nothing asks any more.
    public static void Apply(float deltaTime)
    {
        var request = _hurricaneRequest ?? _request;
        var turbulence = _turbulenceRequest;
        // Requests are consumed here, before the early returns too. An effect that stops asking
        // starts the sky back on the next frame. A request made while not host or without an
        // environment is dropped.
        _request = _hurricaneRequest = null;
        _turbulenceRequest = false;
        var environment = Assets.Scripts.Flight.FlightSceneScript.Instance?.Environment;
        // When not host, nothing is changed here and nothing is held back.
        if (environment == null || !World.IsHost) { HeldBack = false; return; }
        if (!MayChangeSharedWeather)
        {
            // Someone joined, or sharing was switched off, while we had the weather: put it right back first, rather than keeping weather that other people did not ask for.
            if (_saved || _savedTurbulenceKnown) { Plugin.Log.LogInfo("Other players are connected: the shared weather and turbulence go back to what they were."); Restore(); }
            // HeldBack is reported only when something actually asked this frame.
            HeldBack = request.HasValue || turbulence; return;
        }
        HeldBack = false;
        if (request is { } target)
        {
            if (!_saved)
            {
                // The sky is saved only on the first takeover, so a long storm never records its
                // own sky as the one to return to.
                _saved = true; _savedWeather = environment.WeatherValue; _savedDynamic = environment.DynamicWeatherEnabled; _current = _savedWeather;
                Plugin.Log.LogInfo($"Taking over the weather (was {_savedWeather:F2}, random weather {(_savedDynamic ? "on" : "off")})."); }
            // A new request during the way back cancels the return and heads for the new target
            // from where the sky is now.
            _returning = false;
            // Random weather would otherwise move the sky under the override. The saved setting
            // comes back in Restore.
            if (environment.DynamicWeatherEnabled) environment.DynamicWeatherEnabled = false;
            MoveWeather(environment, target, deltaTime);
        }
        else if (_saved)
        {
            // The thing that asked for it has gone: clear the way back.
            _returning = true;
            // Restore calls Forget once the saved value is reached, which clears everything.
            if (MoveWeather(environment, _savedWeather, deltaTime)) Restore();
        }
        // The wind's turbulence is switched on while asked for, and put back to what it was afterwards.
        var wind = Assets.Scripts.Environment.Wind.WindQueryManager.Instance;
        // Turbulence is saved on the first request and put back in the same frame the requests
        // stop, with no gradual change.
        if (wind != null) { if (turbulence) { if (!_savedTurbulenceKnown) { _savedTurbulenceKnown = true; _savedTurbulence = wind.EnableTurbulence; } if (!wind.EnableTurbulence) wind.EnableTurbulence = true; } else if (_savedTurbulenceKnown) { wind.EnableTurbulence = _savedTurbulence; _savedTurbulenceKnown = false; } }
    }

    public static string Describe()
    {
        if (HeldBack) return "Not changed: other players are connected (Share Weather With Players is off)";
        if (!_saved) return null;
        // 0 when there is no environment.
        var current = Assets.Scripts.Flight.FlightSceneScript.Instance?.Environment?.WeatherValue ?? 0;
        // While returning, it names the destination rather than the current sky.
        return (_returning ? "Clearing to " : "") + Name(_returning ? _savedWeather : current);
    }

    // Hands the sky back, whatever state it was left in: used when leaving a game, in case the
    // sky is still overridden at that point.
    public static void Restore()
    {
        try
        {
            var environment = Assets.Scripts.Flight.FlightSceneScript.Instance?.Environment;
            if (_saved && environment != null) { environment.WeatherValue = _savedWeather; environment.DynamicWeatherEnabled = _savedDynamic; Plugin.Log.LogInfo($"Weather handed back ({_savedWeather:F2})."); }
            // Turbulence goes back to what it was too.
            var wind = Assets.Scripts.Environment.Wind.WindQueryManager.Instance;
            if (_savedTurbulenceKnown && wind != null) wind.EnableTurbulence = _savedTurbulence;
        }
        catch (System.Exception exception) { Plugin.Log.LogWarning($"Couldn't restore the weather: {exception.Message}"); }
        Forget();
    }
    // The one place that clears these, rather than every path that gives the sky back spelling it out: after Restore there is nothing left to remember.
    public static void Forget() { _saved = _returning = false; HeldBack = false; _current = float.NaN; _savedTurbulenceKnown = false; _request = null; _hurricaneRequest = null; _turbulenceRequest = false; }

    private static bool MoveWeather(Assets.Scripts.Environment.IEnvironment environment, float target, float deltaTime)
    {
        // NaN means nothing is in progress, so the first step starts from the game's current
        // value.
        if (float.IsNaN(_current)) _current = environment.WeatherValue;

        // MoveTowards never overshoots, and a negative delta counts as no time passing.
        _current = Mathf.MoveTowards(_current, target, ChangeRate * Mathf.Max(deltaTime, 0f));
        // Within 0.005 of the target counts as arrived.
        var arrived = Mathf.Abs(_current - target) < 0.005f;
        // The game's value is written only when it is 0.02 or more off, or to snap exactly to the
        // target on arrival. At 0.25 per second and 60 fps, that is roughly every fifth frame.
        if (Mathf.Abs(environment.WeatherValue - _current) >= 0.02f || (arrived && environment.WeatherValue != target)) environment.WeatherValue = arrived ? target : _current;
        return arrived;
    }

    public static string Name(float value)
    {
        // Thresholds are checked from the top, so each name covers the range up to the next one.
        // Values from -0.05 to 0.25 read as Clear.
        if (value > 2.75f) return "Heavy Storm";
        if (value > 2.5f) return "Stormy";
        if (value > 2.25f) return "Rainy";
        if (value > 1.5f) return "Overcast";
        if (value > 0.75f) return "Broken Clouds";
        if (value > 0.25f) return "Few Clouds";
        if (value < -0.05f) return "Foggy";
        return "Clear";
    }
}
