/*
 * Turns a typed city name, or the device position, into display text for weather, a date and time
 * snapshot, prayer times and a connectivity status, each wrapped in a LookupResult that carries a
 * success flag. Weather, snapshot and prayer lookups first resolve coordinates through
 * TryResolveQuery, which cleans the query and then tries a built-in city table, a geocoder in two
 * languages and a search service. The one exception is the OpenWeather attempt, which queries by
 * city name. All network traffic goes through DownloadString, and its text is parsed by one shared
 * JavaScriptSerializer into dictionaries that GetValue and the To helpers read without throwing on
 * missing keys. The steps after a location is resolved run inside try blocks that log only
 * unexpected exception types and return localized Failure results.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using AiTopicModels;
using RalveDor.Models;
using UiStrings = Localization2.UiStrings;

namespace App.Transfers.Views
{
    /// <summary>
    /// Holds no state apart from the serializer and provider set in the constructor. Every lookup
    /// re-reads settings, rebuilds its lookup tables and downloads again, so nothing is cached
    /// between calls.
    /// </summary>
    internal sealed class PrayerTimeService
    {
        public const string SettingOpenWeatherApiKey = "AI.OpenWeatherApiKey";

        /// <summary>
        /// Shared by ParseJsonObject and ParseJsonArray. JSON objects come back as
        /// Dictionary&lt;string, object&gt; and arrays as object[], which is why the readers cast
        /// to those types or to IList.
        /// </summary>
        private readonly JavaScriptSerializer _json;
        /// <summary>
        /// Indirection for prayer-time calculation; the implementation shown calls back into this
        /// instance's FetchPrayerTimes.
        /// </summary>
        private readonly IPrayerTimesProvider _prayerTimesProvider;

        /// <summary>
        /// A missing or blank setting yields string.Empty, which makes TryGetOpenWeatherMapWeather
        /// skip the OpenWeather request so GetCurrentWeather falls through to the forecast path.
        /// </summary>
        private static string GetOpenWeatherApiKey()
        {
            return DaqiqSettingsService.GetString(UiStrings.OpenWeatherApiKeySetting(), string.Empty);
        }

        public PrayerTimeService()
        {
            _json = new JavaScriptSerializer();
            // Lifts the serializer's default length limit so large geocoder or forecast responses
            // are deserialized instead of being rejected.
            _json.MaxJsonLength = int.MaxValue;
            // Passing this lets the nested provider reach the private FetchPrayerTimes. _json is
            // assigned first, so the serializer exists before any provider call can parse a
            // response.
            _prayerTimesProvider = new PrayerTimesProvider(this);
        }

        /// <summary>
        /// Runs the full synchronous probe of TryCheckConnectivity and discards its message. With
        /// no network this can block through several request timeouts.
        /// </summary>
        public bool HasConnectivity()
        {
            string unusedError;
            return TryCheckConnectivity(out unusedError);
        }

        /// <summary>
        /// probeText holds either the 1-based index of the endpoint that answered or the joined
        /// failure reasons. The prefix is what tells online from offline.
        /// </summary>
        public string GetStatusText()
        {
            string probeText;
            if (TryCheckConnectivity(out probeText))
            {
                return UiStrings.StatusOnlinePrefix() + probeText;
            }

            return UiStrings.StatusOfflinePrefix() + probeText;
        }

        /// <summary>
        /// Uses the OpenWeather result whenever TryGetOpenWeatherMapWeather returns true, which
        /// includes the Failure it builds after an exception. Only when that attempt is skipped
        /// does the method resolve coordinates and read the forecast's current block.
        /// </summary>
        public LookupResult GetCurrentWeather(string city)
        {
            LookupResult cachedWeather;
            if (TryGetOpenWeatherMapWeather(city, out cachedWeather))
            {
                return cachedWeather;
            }

            // Resolution errors from TryResolveQuery are already user-facing messages and are
            // returned unchanged.
            GeoLocation location;
            string locationError;
            if (!TryResolveQuery(city, out location, out locationError))
            {
                return Failure(locationError);
            }

            try
            {
                Dictionary<string, object> forecast = GetForecast(location);
                // A forecast without the current object, or one where that value is not a JSON
                // object, is reported as invalid weather rather than thrown.
                Dictionary<string, object> current = forecast != null && forecast.ContainsKey(UiStrings.CurrentKey()) ? forecast[UiStrings.CurrentKey()] as Dictionary<string, object> : null;
                if (current == null)
                {
                    return Failure(UiStrings.InvalidWeatherMessage());
                }

                // Missing fields read as 0 through ToDecimal and ToInt, so an incomplete block
                // still renders with zeros. A missing weather code becomes 0 and is described with
                // code 0's text.
                decimal temperature = ToDecimal(GetValue(current, UiStrings.TemperatureKey()));
                decimal apparentTemperature = ToDecimal(GetValue(current, UiStrings.ApparentTemperatureKey()));
                decimal humidity = ToDecimal(GetValue(current, UiStrings.HumidityKey()));
                decimal windSpeed = ToDecimal(GetValue(current, UiStrings.WindSpeedKey()));
                decimal precipitation = ToDecimal(GetValue(current, UiStrings.PrecipitationKey()));
                int weatherCode = ToInt(GetValue(current, UiStrings.WeatherCodeKey()));
                string currentTime = ToText(GetValue(current, UiStrings.TimeKey()));

                StringBuilder sb = new StringBuilder();
                sb.AppendLine(UiStrings.WeatherHeaderPrefix() + location.DisplayName + UiStrings.ColonSuffix());
                sb.AppendLine();
                sb.AppendLine(UiStrings.WeatherConditionLabel() + DescribeWeatherCode(weatherCode));
                // The invariant culture keeps a period as the decimal separator whatever the UI
                // culture; DecimalFormat decides how many digits are shown.
                sb.AppendLine(UiStrings.TemperatureLabel() + temperature.ToString(UiStrings.DecimalFormat(), CultureInfo.InvariantCulture) + UiStrings.DegreesSuffix());
                sb.AppendLine(UiStrings.ApparentTemperatureLabel() + apparentTemperature.ToString(UiStrings.DecimalFormat(), CultureInfo.InvariantCulture) + UiStrings.DegreesSuffix());
                sb.AppendLine(UiStrings.HumidityLabel() + humidity.ToString(UiStrings.DecimalFormat(), CultureInfo.InvariantCulture) + UiStrings.PercentSuffix());
                sb.AppendLine(UiStrings.WindSpeedLabel() + windSpeed.ToString(UiStrings.DecimalFormat(), CultureInfo.InvariantCulture) + UiStrings.WindSpeedUnit());
                sb.AppendLine(UiStrings.PrecipitationLabel() + precipitation.ToString(UiStrings.DecimalFormat(), CultureInfo.InvariantCulture));
                if (!string.IsNullOrWhiteSpace(currentTime))
                {
                    // Replacing the 'T' separator turns a value shaped like yyyy-MM-ddTHH:mm into
                    // yyyy-MM-dd HH:mm for display.
                    sb.AppendLine(UiStrings.ObservationTimeLabel() + currentTime.Replace('T', ' '));
                }

                // TrimEnd drops the trailing newline left by the last AppendLine.
                return Success(sb.ToString().TrimEnd(), location.DisplayName);
            }
            catch (Exception ex)
            {
                LogException(ex, UiStrings.WeatherLogSource(), UiStrings.WeatherLogOperation());

                return Failure(UiStrings.WeatherErrorPrefix() + DescribeError(ex));
            }
        }

        /// <summary>
        /// Builds day, date, time, timezone and UTC offset lines from the same forecast download
        /// that GetCurrentWeather uses. Unlike that method, it never tries OpenWeather first.
        /// </summary>
        public LookupResult GetWeatherSnapshot(string city)
        {
            GeoLocation location;
            string locationError;
            if (!TryResolveQuery(city, out location, out locationError))
            {
                return Failure(locationError);
            }

            try
            {
                Dictionary<string, object> forecast = GetForecast(location);
                // Despite the variable's name, this reads the block under CurrentKey, the same one
                // the weather text uses. Its time field supplies the displayed date and time.
                Dictionary<string, object> daily = forecast != null && forecast.ContainsKey(UiStrings.CurrentKey()) ? forecast[UiStrings.CurrentKey()] as Dictionary<string, object> : null;
                if (daily == null)
                {
                    return Failure(UiStrings.SnapshotUnavailableMessage());
                }

                DateTime date;
                // DateTimeStyles.None keeps the parsed clock value as written, with no conversion
                // to the machine's zone. An unparsable or missing time falls back to the local
                // DateTime.Now, so the day and date lines are always filled.
                if (!DateTime.TryParse(ToText(GetValue(daily, UiStrings.TimeKey())), CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                {
                    date = DateTime.Now;
                }

                string timezone = ToText(GetValue(forecast, UiStrings.TimezoneKey()));
                object offsetValue = GetValue(forecast, UiStrings.UtcOffsetSecondsKey());
                string offset = string.Empty;
                // A missing key gives null from GetValue and leaves offset empty, which suppresses
                // the UTC offset line below.
                if (offsetValue != null && offsetValue != DBNull.Value)
                {
                    // Example: 10800 seconds gives 03:00:00 with the PlusSign prefix. -12600 gives
                    // a negative span, the EmptyMarker prefix and, through Duration(), the
                    // unsigned 03:30:00, formatted by TimeSpanFormat.
                    TimeSpan ts = TimeSpan.FromSeconds(ToInt(offsetValue));
                    offset = (ts < TimeSpan.Zero ? UiStrings.EmptyMarker() : UiStrings.PlusSign()) + ts.Duration().ToString(UiStrings.TimeSpanFormat(), CultureInfo.InvariantCulture);
                }

                StringBuilder sb = new StringBuilder();
                sb.AppendLine(UiStrings.SnapshotHeaderPrefix() + location.DisplayName + UiStrings.ColonSuffix());
                sb.AppendLine();
                sb.AppendLine(UiStrings.DayLabel() + GetDayName(date.DayOfWeek));
                sb.AppendLine(UiStrings.DateLabel() + date.ToString(UiStrings.DateFormat(), CultureInfo.InvariantCulture));
                sb.AppendLine(UiStrings.TimeLabel() + date.ToString(UiStrings.TimeFormat(), CultureInfo.InvariantCulture));
                // A blank timezone shows EmptyValueText instead of an empty value after the label.
                sb.AppendLine(UiStrings.TimezoneLabel() + ValueOrDefault(timezone, UiStrings.EmptyValueText()));
                if (!string.IsNullOrWhiteSpace(offset))
                {
                    sb.AppendLine(UiStrings.UtcOffsetLabel() + offset);
                }

                return Success(sb.ToString().TrimEnd(), location.DisplayName);
            }
            catch (Exception ex)
            {
                LogException(ex, UiStrings.SnapshotLogSource(), UiStrings.SnapshotLogOperation());
                return Failure(UiStrings.SnapshotErrorPrefix() + DescribeError(ex));
            }
        }

        /// <summary>
        /// Returns the trimmed text, or fallback for null, empty or whitespace-only input; fallback
        /// defaults to an empty string.
        /// </summary>
        private static string ValueOrDefault(string text, string fallback = "")
        {
            if (!string.IsNullOrWhiteSpace(text))
            {
                return text.Trim();
            }

            return fallback;
        }

        /// <summary>
        /// Uses the device position rather than a typed city, enriches it by reverse geocoding,
        /// then asks the provider for times under the chosen school. Enrichment runs outside the
        /// try and swallows its own errors, so a failed reverse lookup still yields times for the
        /// raw coordinates.
        /// </summary>
        public LookupResult GetPrayerTimesByMethod(SchoolScope method)
        {
            GeoLocation location;
            string locationError;
            if (!TryGetCurrentLocation(out location, out locationError))
            {
                return Failure(locationError);
            }

            EnsureCurrentLocationAdministrativeHierarchy(location);

            try
            {
                PrayerTimeSet settings = _prayerTimesProvider.Calculate(location, method);
                return Success(FormatPrayerTimes(location, settings), location.DisplayName);
            }
            catch (Exception ex)
            {
                LogException(ex, UiStrings.PrayerLogSource(), UiStrings.PrayerLogOperation());
                // Only a top-level WebException with a connection-type status gives the offline
                // message. Timeouts, HTTP errors and missing timings all give the generic failure
                // message.
                return IsNetworkUnavailable(ex) ? Failure(UiStrings.PrayerOfflineMessage()) : Failure(UiStrings.PrayerFailedMessage());
            }
        }

        /// <summary>
        /// Same flow as GetPrayerTimesByMethod, but the place comes from a text query and is not
        /// enriched by reverse geocoding.
        /// </summary>
        public LookupResult GetPrayerTimesForQuery(string city, SchoolScope method)
        {
            GeoLocation location;
            string locationError;
            if (!TryResolveQuery(city, out location, out locationError))
            {
                return Failure(locationError);
            }

            try
            {
                PrayerTimeSet settings = _prayerTimesProvider.Calculate(location, method);
                return Success(FormatPrayerTimes(location, settings), location.DisplayName);
            }
            catch (Exception ex)
            {
                LogException(ex, UiStrings.PrayerQueryLogSource(), UiStrings.PrayerQueryLogOperation());
                return IsNetworkUnavailable(ex) ? Failure(UiStrings.PrayerOfflineMessage()) : Failure(UiStrings.PrayerFailedMessage());
            }
        }

        /// <summary>
        /// Downloads one day's timings for today's local date at the given coordinates. The URL
        /// format receives the date, latitude, longitude and method number in that order, formatted
        /// with the invariant culture so the coordinates keep a period as decimal separator.
        /// </summary>
        private PrayerTimeSet FetchPrayerTimes(GeoLocation location, int calculationMethod, string methodTitle)
        {
            string date = DateTime.Now.ToString(UiStrings.PrayerDateFormat(), CultureInfo.InvariantCulture);
            string url = string.Format(CultureInfo.InvariantCulture, UiStrings.PrayerTimesUrlFormat(), date, location.Latitude, location.Longitude, calculationMethod);
            Dictionary<string, object> root = ParseJsonObject(DownloadString(url));
            // If data or timings is missing, or is not a JSON object, timings stays null and the
            // exception below is thrown. IsExpectedException treats that exception as expected, so
            // it is not logged, and callers report it as a generic failure.
            Dictionary<string, object> data = root != null && root.ContainsKey(UiStrings.DataKey()) ? root[UiStrings.DataKey()] as Dictionary<string, object> : null;
            Dictionary<string, object> timings = data != null && data.ContainsKey(UiStrings.TimingsKey()) ? data[UiStrings.TimingsKey()] as Dictionary<string, object> : null;
            if (timings == null)
            {
                throw new InvalidOperationException(UiStrings.PrayerTimesMissingMessage());
            }

            PrayerTimeSet result = new PrayerTimeSet();
            result.MethodTitle = methodTitle;
            // Each time passes through TrimTime, so only the part before the first space is kept.
            // A missing key becomes EmptyMarker rather than null.
            result.Fajr = TrimTime(ToText(GetValue(timings, UiStrings.FajrKey())));
            result.Sunrise = TrimTime(ToText(GetValue(timings, UiStrings.SunriseKey())));
            result.Dhuhr = TrimTime(ToText(GetValue(timings, UiStrings.DhuhrKey())));
            result.Asr = TrimTime(ToText(GetValue(timings, UiStrings.AsrKey())));
            result.Maghrib = TrimTime(ToText(GetValue(timings, UiStrings.MaghribKey())));
            result.Isha = TrimTime(ToText(GetValue(timings, UiStrings.IshaKey())));
            result.Midnight = TrimTime(ToText(GetValue(timings, UiStrings.MidnightKey())));
            return result;
        }

        private static void AppendPrayerTimes(StringBuilder builder, PrayerTimeSet settings)
        {
            if (settings == null)
            {
                return;
            }

            builder.AppendLine(UiStrings.MethodLabel() + settings.MethodTitle + UiStrings.ColonSuffix());
            builder.AppendLine(UiStrings.FajrLabel() + settings.Fajr + UiStrings.SunriseInlineLabel() + settings.Sunrise + UiStrings.DhuhrInlineLabel() + settings.Dhuhr);
            builder.AppendLine(UiStrings.AsrLabel() + settings.Asr + UiStrings.MaghribInlineLabel() + settings.Maghrib + UiStrings.IshaInlineLabel() + settings.Isha);
            if (!string.IsNullOrWhiteSpace(settings.Midnight))
            {
                builder.AppendLine(UiStrings.MidnightLabel() + settings.Midnight);
            }
        }

        /// <summary>
        /// The returned number is substituted into the prayer-times URL. JafariOnly gives 0, and
        /// every other SchoolScope gives 3.
        /// </summary>
        private static int GetCalculationMethod(SchoolScope method)
        {
            if (method == SchoolScope.JafariOnly)
            {
                return 0;
            }

            return 3;
        }

        /// <summary>
        /// Stays in step with GetCalculationMethod: both methods test only for JafariOnly.
        /// </summary>
        private static string GetMethodTitle(SchoolScope method)
        {
            if (method == SchoolScope.JafariOnly)
            {
                return UiStrings.JafariMethodTitle();
            }

            return UiStrings.DefaultMethodTitle();
        }

        /// <summary>
        /// Lists the six daily times, then the location line and two footer lines. Each time falls
        /// back to NotAvailableText when settings is null or the time is blank, so a null settings
        /// still produces the full layout.
        /// </summary>
        private static string FormatPrayerTimes(GeoLocation location, PrayerTimeSet settings)
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendLine(UiStrings.PrayerTimesHeader());
            builder.AppendLine(UiStrings.FajrLine() + ValueOrDefault(settings != null ? settings.Fajr : null, UiStrings.NotAvailableText()));
            builder.AppendLine(UiStrings.SunriseLine() + ValueOrDefault(settings != null ? settings.Sunrise : null, UiStrings.NotAvailableText()));
            builder.AppendLine(UiStrings.DhuhrLine() + ValueOrDefault(settings != null ? settings.Dhuhr : null, UiStrings.NotAvailableText()));
            builder.AppendLine(UiStrings.AsrLine() + ValueOrDefault(settings != null ? settings.Asr : null, UiStrings.NotAvailableText()));
            builder.AppendLine(UiStrings.MaghribLine() + ValueOrDefault(settings != null ? settings.Maghrib : null, UiStrings.NotAvailableText()));
            builder.AppendLine(UiStrings.IshaLine() + ValueOrDefault(settings != null ? settings.Isha : null, UiStrings.NotAvailableText()));
            builder.AppendLine();
            builder.AppendLine(UiStrings.LocationHeader());
            builder.AppendLine(FormatLocation(location));
            builder.AppendLine();
            builder.AppendLine(UiStrings.PrayerFooterLine1());
            builder.AppendLine(UiStrings.PrayerFooterLine2());
            return builder.ToString().TrimEnd();
        }

        /// <summary>
        /// Prefers the display name. When it is blank, the method shows the coordinates with
        /// CoordinateFormat in the invariant culture; with a four-decimal format, Baghdad would
        /// read 33.3152, then the separator, then 44.3661.
        /// </summary>
        private static string FormatLocation(GeoLocation location)
        {
            if (location == null)
            {
                return UiStrings.NotAvailableText();
            }

            string displayName = location.DisplayName;
            if (!string.IsNullOrWhiteSpace(displayName))
            {
                return displayName;
            }

            return UiStrings.CoordinatesPrefix() + location.Latitude.ToString(UiStrings.CoordinateFormat(), CultureInfo.InvariantCulture) + UiStrings.CoordinateSeparator() + location.Longitude.ToString(UiStrings.CoordinateFormat(), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Loads the watcher type by the name in GeoWatcherTypeName through reflection, so its
        /// assembly is needed only at run time. If the type cannot be found, the method returns the
        /// location-unavailable message without logging anything.
        /// </summary>
        private static bool TryGetCurrentLocation(out GeoLocation location, out string error)
        {
            location = null;
            error = null;
            object geoWatcher = null;

            try
            {
                Type geoCoordinateWatcherType = Type.GetType(UiStrings.GeoWatcherTypeName());
                if (geoCoordinateWatcherType == null)
                {
                    error = UiStrings.LocationUnavailableMessage();
                    return false;
                }

                geoWatcher = Activator.CreateInstance(geoCoordinateWatcherType);
                // Starts the watcher with false and an 8-second timeout. A non-bool or false
                // result counts as no fix. If the method is missing, GetMethod returns null and
                // the Invoke call throws, and the catch below handles that.
                object started = geoCoordinateWatcherType.GetMethod(UiStrings.TryStartMethodName(), new Type[] { typeof(bool), typeof(TimeSpan) }).Invoke(geoWatcher, new object[] { false, TimeSpan.FromSeconds(8) });
                if (!(started is bool) || !(bool)started)
                {
                    error = UiStrings.LocationUnavailableMessage();
                    return false;
                }

                // Reads the position in two steps, Position and then its Location property. A null
                // at either step, or IsUnknown being true, means there is no usable fix.
                object statusObject = geoCoordinateWatcherType.GetProperty(UiStrings.PositionPropertyName()).GetValue(geoWatcher, null);
                object position = statusObject != null ? statusObject.GetType().GetProperty(UiStrings.LocationPropertyName()).GetValue(statusObject, null) : null;
                if (position == null || GetBoolProperty(position, UiStrings.IsUnknownPropertyName()))
                {
                    error = UiStrings.LocationUnavailableMessage();
                    return false;
                }

                double latitude = GetDoubleProperty(position, UiStrings.LatitudePropertyName());
                double longitude = GetDoubleProperty(position, UiStrings.LongitudePropertyName());
                // Rejects NaN, which GetDoubleProperty returns for a null value, as well as any
                // latitude beyond ±90 or longitude beyond ±180.
                if (double.IsNaN(latitude) || double.IsNaN(longitude) || Math.Abs(latitude) > 90 || Math.Abs(longitude) > 180)
                {
                    error = UiStrings.LocationUnavailableMessage();
                    return false;
                }

                // Country, Admin1 and Timezone start empty.
                // EnsureCurrentLocationAdministrativeHierarchy may later overwrite Name, Admin1
                // and Country.
                location = new GeoLocation {
                    Query = UiStrings.CurrentLocationQuery(),
                    Name = UiStrings.CurrentLocationName(),
                    Country = string.Empty,
                    Admin1 = string.Empty,
                    Timezone = string.Empty,
                    Latitude = Convert.ToDecimal(latitude),
                    Longitude = Convert.ToDecimal(longitude)
                };
                return true;
            }
            catch (Exception ex)
            {
                // Errors thrown inside the invoked TryStart arrive wrapped in
                // TargetInvocationException, which IsExpectedException treats as expected and does
                // not log. A NullReferenceException from a missing member is not on that list and
                // is logged.
                LogException(ex, UiStrings.LocationLogSource(), UiStrings.LocationLogOperation());
                error = UiStrings.LocationUnavailableMessage();
                return false;
            }
            finally
            {
                // Runs on every path, including the early returns, and disposes the watcher only
                // if it implements IDisposable.
                IDisposable disposable = geoWatcher as IDisposable;
                if (disposable != null)
                {
                    disposable.Dispose();
                }
            }
        }

        /// <summary>
        /// Reverse geocodes the coordinates and overwrites Name, Admin1 and Country in place when
        /// the reply has values; blank fields keep what the location already had. Any failure,
        /// including a reply without an address object, is ignored without logging and leaves the
        /// location unchanged.
        /// </summary>
        private void EnsureCurrentLocationAdministrativeHierarchy(GeoLocation location)
        {
            if (location == null)
            {
                return;
            }

            try
            {
                string osmUrl = string.Format(CultureInfo.InvariantCulture, UiStrings.ReverseGeocodeUrlFormat(), location.Latitude, location.Longitude);
                Dictionary<string, object> osmRoot = ParseJsonObject(DownloadString(osmUrl));
                Dictionary<string, object> osmAddress = osmRoot != null && osmRoot.ContainsKey(UiStrings.AddressKey()) ? osmRoot[UiStrings.AddressKey()] as Dictionary<string, object> : null;
                if (osmAddress == null)
                {
                    return;
                }

                // Name takes the first non-blank value of city, town, village and county, trimmed
                // by FirstNonEmpty.
                string regionName = FirstNonEmpty(
                    ToText(GetValue(osmAddress, UiStrings.CityKey())),
                    ToText(GetValue(osmAddress, UiStrings.TownKey())),
                    ToText(GetValue(osmAddress, UiStrings.VillageKey())),
                    ToText(GetValue(osmAddress, UiStrings.CountyKey())));
                // countryName holds the first non-blank value of state, region and state district,
                // and is stored in Admin1. The country itself comes from the country code read
                // below.
                string countryName = FirstNonEmpty(
                    ToText(GetValue(osmAddress, UiStrings.StateKey())),
                    ToText(GetValue(osmAddress, UiStrings.RegionKey())),
                    ToText(GetValue(osmAddress, UiStrings.StateDistrictKey())));

                string countryCode = ToText(GetValue(osmAddress, UiStrings.CountryCodeKey()));

                if (!string.IsNullOrWhiteSpace(regionName))
                {
                    location.Name = regionName;
                }

                if (!string.IsNullOrWhiteSpace(countryName))
                {
                    location.Admin1 = countryName;
                }

                if (!string.IsNullOrWhiteSpace(countryCode))
                {
                    location.Country = countryCode;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// A missing property makes GetProperty return null and the call throw
        /// NullReferenceException. A value that is not a bool reads as false.
        /// </summary>
        private static bool GetBoolProperty(object target, string propertyName)
        {
            object value = target.GetType().GetProperty(propertyName).GetValue(target, null);
            return value is bool && (bool)value;
        }

        /// <summary>
        /// A null value becomes NaN so that the caller's range check rejects it; other values are
        /// converted with the invariant culture.
        /// </summary>
        private static double GetDoubleProperty(object target, string propertyName)
        {
            object value = target.GetType().GetProperty(propertyName).GetValue(target, null);
            if (value == null)
            {
                return double.NaN;
            }

            return Convert.ToDouble(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Walks the exception and each inner exception in turn, so a listed type wrapped inside
        /// another still counts as expected. Derived types match too: ArgumentNullException matches
        /// through ArgumentException, and ObjectDisposedException through
        /// InvalidOperationException.
        /// </summary>
        private static bool IsExpectedException(Exception ex)
        {
            for (Exception current = ex; current != null; current = current.InnerException)
            {
                if (current is WebException || current is SocketException || current is IOException || current is TimeoutException
                    || current is InvalidOperationException || current is ArgumentException || current is FormatException
                    || current is InvalidCastException || current is OverflowException || current is SecurityException
                    || current is TargetInvocationException || current is TypeLoadException || current is MissingMemberException
                    || current is NotSupportedException || current is PlatformNotSupportedException || current is UnauthorizedAccessException)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Expected exceptions are not logged at all. Anything else, such as NullReferenceException
        /// or KeyNotFoundException, is sent with the Ui category and Error severity, with source
        /// and operation naming the caller.
        /// </summary>
        private static void LogException(Exception ex, string source, string operation)
        {
            if (IsExpectedException(ex))
            {
                return;
            }

            DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Ui, source, null, UiStrings.LogComponentName(), operation, null, null, null, DaqiqErrorSeverity.Error);
        }

        /// <summary>
        /// Checks only the outer exception, so a WebException nested inside another exception is
        /// not seen. Timeouts and secure-channel failures do not count as offline.
        /// </summary>
        private static bool IsNetworkUnavailable(Exception ex)
        {
            WebException webException = ex as WebException;
            if (webException == null)
            {
                return false;
            }

            return webException.Status == WebExceptionStatus.NameResolutionFailure
                || webException.Status == WebExceptionStatus.ConnectFailure
                || webException.Status == WebExceptionStatus.ProxyNameResolutionFailure
                || webException.Status == WebExceptionStatus.ConnectionClosed
                || webException.Status == WebExceptionStatus.ReceiveFailure
                || webException.Status == WebExceptionStatus.SendFailure;
        }

        /// <summary>
        /// Latitude and longitude are formatted with the invariant culture, so the URL carries '.'
        /// as the decimal separator on any system culture. The whole parsed root is returned
        /// because the snapshot also needs its top-level timezone and offset fields.
        /// </summary>
        private Dictionary<string, object> GetForecast(GeoLocation location)
        {
            string forecastUrl = string.Format(CultureInfo.InvariantCulture, UiStrings.ForecastUrlFormat(), location.Latitude, location.Longitude);
            return ParseJsonObject(DownloadString(forecastUrl));
        }

        /// <summary>
        /// Probes four fixed endpoints in order and stops at the first that returns non-blank text.
        /// The success message carries the 1-based index: if the second URL answers, it reads
        /// ConnectivityOkPrefix, then "2", then ClosingSuffix. Exceptions add a described reason,
        /// but a blank reply adds none, so if every endpoint answers blank the error is
        /// NoConnectivityReason.
        /// </summary>
        private static bool TryCheckConnectivity(out string error)
        {
            string[] weatherApis = new string[] { UiStrings.ConnectivityUrl1(), UiStrings.ConnectivityUrl2(), UiStrings.ConnectivityUrl3(), UiStrings.ConnectivityUrl4() };
            List<string> reasons = new List<string>();

            for (int apiIndex = 0; apiIndex < weatherApis.Length; apiIndex++)
            {
                try
                {
                    if (!string.IsNullOrWhiteSpace(DownloadString(weatherApis[apiIndex])))
                    {
                        error = UiStrings.ConnectivityOkPrefix() + (apiIndex + 1).ToString(CultureInfo.InvariantCulture) + UiStrings.ClosingSuffix();
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    reasons.Add(DescribeError(ex));
                }
            }

            // Reasons are joined in probe order with ReasonSeparator, one for each endpoint that
            // threw.
            error = reasons.Count == 0 ? UiStrings.NoConnectivityReason() : string.Join(UiStrings.ReasonSeparator(), reasons.ToArray());
            return false;
        }

        /// <summary>
        /// Tries the built-in table, the geocoder in the primary language, the geocoder in the
        /// secondary language and then the search service, stopping at the first success. location
        /// can be non-null even when false is returned, so callers must rely on the return value.
        /// </summary>
        public bool TryResolveQuery(string city, out GeoLocation location, out string error)
        {
            location = null;
            error = null;

            // Normalization strips stop words and noise, so a query made only of those words
            // counts as empty and gets CityRequiredMessage.
            string normalizedCity = NormalizeCity(city);
            if (string.IsNullOrWhiteSpace(normalizedCity))
            {
                error = UiStrings.CityRequiredMessage();
                return false;
            }

            location = TryGetKnownCityLocation(normalizedCity);
            if (location != null)
            {
                return true;
            }

            List<string> attempts = new List<string>();

            string primaryError;
            if (TryResolveLocationFromGeocoder(normalizedCity, UiStrings.PrimaryLanguageCode(), out location, out primaryError))
            {
                return true;
            }

            if (!string.IsNullOrWhiteSpace(primaryError))
            {
                attempts.Add(primaryError);
            }

            string secondaryError;
            if (TryResolveLocationFromGeocoder(normalizedCity, UiStrings.SecondaryLanguageCode(), out location, out secondaryError))
            {
                return true;
            }

            if (!string.IsNullOrWhiteSpace(secondaryError))
            {
                attempts.Add(secondaryError);
            }

            string searchError;
            if (TryResolveLocationFromSearch(normalizedCity, out location, out searchError))
            {
                return true;
            }

            if (!string.IsNullOrWhiteSpace(searchError))
            {
                attempts.Add(searchError);
            }

            // When any step threw, the message names the cleaned query plus attempts[0], the
            // earliest recorded reason; later reasons are collected but not shown. When every step
            // simply found nothing, the not-found message is used.
            error = attempts.Count == 0 ? UiStrings.CityNotFoundPrefix() + normalizedCity : UiStrings.CityLookupFailedPrefix() + normalizedCity + UiStrings.ReasonLeadSeparator() + attempts[0];
            return false;
        }

        /// <summary>
        /// Wraps the core lookup so that exceptions become error text for TryResolveQuery's attempt
        /// list instead of propagating. error stays null when the lookup simply finds nothing.
        /// </summary>
        private bool TryResolveLocationFromGeocoder(string normalizedCity, string languageCode, out GeoLocation location, out string error)
        {
            location = null;
            error = null;

            try
            {
                return TryResolveLocationFromGeocoderCore(normalizedCity, languageCode, out location);
            }
            catch (Exception ex)
            {
                LogException(ex, UiStrings.GeocodeLogSource(), UiStrings.GeocodeLogOperation());
                error = DescribeError(ex);
                return false;
            }
        }

        /// <summary>
        /// Wraps the search lookup the same way, logging unexpected exceptions and returning their
        /// description as error.
        /// </summary>
        private bool TryResolveLocationFromSearch(string normalizedCity, out GeoLocation location, out string error)
        {
            location = null;
            error = null;

            try
            {
                return TryResolveLocationFromSearchCore(normalizedCity, out location);
            }
            catch (Exception ex)
            {
                LogException(ex, UiStrings.SearchLogSource(), UiStrings.SearchLogOperation());
                error = DescribeError(ex);
                return false;
            }
        }

        /// <summary>
        /// Builds the URL from the escaped city and language code and reads name, country code,
        /// first-level region, timezone and coordinates from the first entry. A blank or non-JSON
        /// reply returns false without throwing.
        /// </summary>
        private bool TryResolveLocationFromGeocoderCore(string normalizedCity, string languageCode, out GeoLocation location)
        {
            location = null;
            string url = UiStrings.GeocodeUrlPrefix() + Uri.EscapeDataString(normalizedCity) + UiStrings.GeocodeLanguageParameter() + Uri.EscapeDataString(languageCode) + UiStrings.GeocodeUrlSuffix();
            string json = DownloadString(url);
            if (string.IsNullOrWhiteSpace(json))
            {
                return false;
            }

            json = StripJsonProtection(json);
            if (!LooksLikeJson(json))
            {
                return false;
            }

            Dictionary<string, object> payload = ParseJsonObject(json);
            // Only the first entry of the results array is used; later matches are ignored.
            IList results = payload != null && payload.ContainsKey(UiStrings.ResultsKey()) ? payload[UiStrings.ResultsKey()] as IList : null;
            if (results == null || results.Count == 0)
            {
                return false;
            }

            Dictionary<string, object> result = results[0] as Dictionary<string, object>;
            if (result == null)
            {
                return false;
            }

            location = new GeoLocation {
                Query = normalizedCity,
                Name = ToText(GetValue(result, UiStrings.NameKey())),
                Country = ToText(GetValue(result, UiStrings.CountryCodeKey())),
                Admin1 = ToText(GetValue(result, UiStrings.Admin1Key())),
                Timezone = ToText(GetValue(result, UiStrings.TimezoneKey())),
                Latitude = ToDecimal(GetValue(result, UiStrings.LatitudeKey())),
                Longitude = ToDecimal(GetValue(result, UiStrings.LongitudeKey()))
            };

            // Missing coordinates read as 0 through ToDecimal, so a result at exactly 0,0 counts
            // as not found, although location has already been assigned.
            return location.Latitude != 0 || location.Longitude != 0;
        }

        /// <summary>
        /// Expects a top-level JSON array. ParseJsonArray returns null for an object, and that null
        /// is treated like an empty result.
        /// </summary>
        private bool TryResolveLocationFromSearchCore(string normalizedCity, out GeoLocation location)
        {
            location = null;
            string url = UiStrings.SearchUrlPrefix() + Uri.EscapeDataString(normalizedCity);
            string json = DownloadString(url);
            if (string.IsNullOrWhiteSpace(json))
            {
                return false;
            }

            json = StripJsonProtection(json);
            if (!LooksLikeJson(json))
            {
                return false;
            }

            IList results = ParseJsonArray(json);
            if (results == null || results.Count == 0)
            {
                return false;
            }

            Dictionary<string, object> result = results[0] as Dictionary<string, object>;
            if (result == null)
            {
                return false;
            }

            // address may be null. Every read from it below is guarded, and without it Country and
            // Admin1 stay null.
            Dictionary<string, object> address = result.ContainsKey(UiStrings.AddressKey()) ? result[UiStrings.AddressKey()] as Dictionary<string, object> : null;
            string displayName = ToText(GetValue(result, UiStrings.NameKey()));

            // When the entry has no name, the display name falls back through the address's city,
            // town, village and state, and finally to the cleaned query. Because TryResolveQuery
            // has already rejected a blank query, Name is not blank here when called from it.
            if (string.IsNullOrWhiteSpace(displayName))
            {
                displayName = FirstNonEmpty(new string[] {
                    address != null ? ToText(GetValue(address, UiStrings.CityKey())) : null,
                    address != null ? ToText(GetValue(address, UiStrings.TownKey())) : null,
                    address != null ? ToText(GetValue(address, UiStrings.VillageKey())) : null,
                    address != null ? ToText(GetValue(address, UiStrings.StateKey())) : null,
                    normalizedCity
                });
            }

            GeoLocation resolvedLocation = new GeoLocation();
            resolvedLocation.Query = normalizedCity;
            resolvedLocation.Name = displayName;

            resolvedLocation.Country = address != null ? ToText(GetValue(address, UiStrings.CountryCodeKey())) : null;
            resolvedLocation.Admin1 = address != null ? FirstNonEmpty(new string[] {
                ToText(GetValue(address, UiStrings.StateKey())),
                ToText(GetValue(address, UiStrings.CountyKey()))
            }) : null;
            // The search reply supplies no timezone, and its coordinates come from the short
            // latitude and longitude keys rather than the geocoder's keys.
            resolvedLocation.Timezone = null;
            resolvedLocation.Latitude = ToDecimal(GetValue(result, UiStrings.LatShortKey()));
            resolvedLocation.Longitude = ToDecimal(GetValue(result, UiStrings.LonShortKey()));
            location = resolvedLocation;

            return location.Latitude != 0 || location.Longitude != 0;
        }

        /// <summary>
        /// Rebuilds the alias table on every call and returns newly created GeoLocation objects, so
        /// a caller that modifies the result does not affect later lookups. Keys compare
        /// case-insensitively, several aliases per city carry equal coordinates, and Dictionary.Add
        /// throws if two UiStrings keys are equal ignoring case.
        /// </summary>
        private static GeoLocation TryGetKnownCityLocation(string normalizedCity)
        {
            // The argument is normalized again and lower-cased. With an OrdinalIgnoreCase table,
            // lower-casing does not change which entry matches.
            string key = NormalizeCity(normalizedCity).ToLowerInvariant();
            Dictionary<string, GeoLocation> knownLocations = new Dictionary<string, GeoLocation>(StringComparer.OrdinalIgnoreCase);
            knownLocations.Add(UiStrings.BaghdadKey(), new GeoLocation {
                Query = UiStrings.BaghdadKey(),
                Name = UiStrings.BaghdadName(),
                Country = UiStrings.IraqCountry(),
                Admin1 = UiStrings.BaghdadName(),
                Timezone = UiStrings.IraqTimezone(),
                Latitude = 33.3152m,
                Longitude = 44.3661m
            });
            // Alias entries set Query to the city's display name, while primary entries set Query
            // to the key itself.
            knownLocations.Add(UiStrings.BaghdadAltKey(), new GeoLocation {
                Query = UiStrings.BaghdadName(),
                Name = UiStrings.BaghdadName(),
                Country = UiStrings.IraqCountry(),
                Admin1 = UiStrings.BaghdadName(),
                Timezone = UiStrings.IraqTimezone(),
                Latitude = 33.3152m,
                Longitude = 44.3661m
            });
            knownLocations.Add(UiStrings.NajafKey(), new GeoLocation {
                Query = UiStrings.NajafKey(),
                Name = UiStrings.NajafName(),
                Country = UiStrings.IraqCountry(),
                Admin1 = UiStrings.NajafName(),
                Timezone = UiStrings.IraqTimezone(),
                Latitude = 31.9985m,
                Longitude = 44.3314m
            });
            knownLocations.Add(UiStrings.NajafAltKey(), new GeoLocation {
                Query = UiStrings.NajafName(),
                Name = UiStrings.NajafName(),
                Country = UiStrings.IraqCountry(),
                Admin1 = UiStrings.NajafName(),
                Timezone = UiStrings.IraqTimezone(),
                Latitude = 31.9985m,
                Longitude = 44.3314m
            });
            knownLocations.Add(UiStrings.KarbalaKey(), new GeoLocation {
                Query = UiStrings.KarbalaKey(),
                Name = UiStrings.KarbalaName(),
                Country = UiStrings.IraqCountry(),
                Admin1 = UiStrings.KarbalaName(),
                Timezone = UiStrings.IraqTimezone(),
                Latitude = 32.6160m,
                Longitude = 44.0249m
            });
            knownLocations.Add(UiStrings.KarbalaAltKey(), new GeoLocation {
                Query = UiStrings.KarbalaName(),
                Name = UiStrings.KarbalaName(),
                Country = UiStrings.IraqCountry(),
                Admin1 = UiStrings.KarbalaName(),
                Timezone = UiStrings.IraqTimezone(),
                Latitude = 32.6160m,
                Longitude = 44.0249m
            });
            knownLocations.Add(UiStrings.BasraAltKey1(), new GeoLocation {
                Query = UiStrings.BasraKey(),
                Name = UiStrings.BasraName(),
                Country = UiStrings.IraqCountry(),
                Admin1 = UiStrings.BasraName(),
                Timezone = UiStrings.IraqTimezone(),
                Latitude = 30.5085m,
                Longitude = 47.7804m
            });
            knownLocations.Add(UiStrings.BasraAltKey2(), new GeoLocation {
                Query = UiStrings.BasraKey(),
                Name = UiStrings.BasraName(),
                Country = UiStrings.IraqCountry(),
                Admin1 = UiStrings.BasraName(),
                Timezone = UiStrings.IraqTimezone(),
                Latitude = 30.5085m,
                Longitude = 47.7804m
            });
            knownLocations.Add(UiStrings.BasraKey(), new GeoLocation {
                Query = UiStrings.BasraKey(),
                Name = UiStrings.BasraName(),
                Country = UiStrings.IraqCountry(),
                Admin1 = UiStrings.BasraName(),
                Timezone = UiStrings.IraqTimezone(),
                Latitude = 30.5085m,
                Longitude = 47.7804m
            });
            knownLocations.Add(UiStrings.BasraAltKey3(), new GeoLocation {
                Query = UiStrings.BasraName(),
                Name = UiStrings.BasraName(),
                Country = UiStrings.IraqCountry(),
                Admin1 = UiStrings.BasraName(),
                Timezone = UiStrings.IraqTimezone(),
                Latitude = 30.5085m,
                Longitude = 47.7804m
            });
            knownLocations.Add(UiStrings.IstanbulKey(), new GeoLocation {
                Query = UiStrings.IstanbulKey(),
                Name = UiStrings.IstanbulName(),
                Country = UiStrings.TurkeyCountry(),
                Admin1 = UiStrings.IstanbulName(),
                Timezone = UiStrings.IstanbulTimezone(),
                Latitude = 41.0082m,
                Longitude = 28.9784m
            });
            knownLocations.Add(UiStrings.IstanbulAltKey(), new GeoLocation {
                Query = UiStrings.IstanbulName(),
                Name = UiStrings.IstanbulName(),
                Country = UiStrings.TurkeyCountry(),
                Admin1 = UiStrings.IstanbulName(),
                Timezone = UiStrings.IstanbulTimezone(),
                Latitude = 41.0082m,
                Longitude = 28.9784m
            });
            knownLocations.Add(UiStrings.LondonKey(), new GeoLocation {
                Query = UiStrings.LondonKey(),
                Name = UiStrings.LondonName(),
                Country = UiStrings.UnitedKingdomCountry(),
                Admin1 = UiStrings.LondonRegion(),
                Timezone = UiStrings.LondonTimezone(),
                Latitude = 51.5074m,
                Longitude = -0.1278m
            });
            knownLocations.Add(UiStrings.LondonAltKey(), new GeoLocation {
                Query = UiStrings.LondonName(),
                Name = UiStrings.LondonName(),
                Country = UiStrings.UnitedKingdomCountry(),
                Admin1 = UiStrings.LondonRegion(),
                Timezone = UiStrings.LondonTimezone(),
                Latitude = 51.5074m,
                Longitude = -0.1278m
            });
            knownLocations.Add(UiStrings.DubaiKey(), new GeoLocation {
                Query = UiStrings.DubaiKey(),
                Name = UiStrings.DubaiName(),
                Country = UiStrings.UaeCountry(),
                Admin1 = UiStrings.DubaiName(),
                Timezone = UiStrings.DubaiTimezone(),
                Latitude = 25.2048m,
                Longitude = 55.2708m
            });
            knownLocations.Add(UiStrings.DubaiAltKey(), new GeoLocation {
                Query = UiStrings.DubaiName(),
                Name = UiStrings.DubaiName(),
                Country = UiStrings.UaeCountry(),
                Admin1 = UiStrings.DubaiName(),
                Timezone = UiStrings.DubaiTimezone(),
                Latitude = 25.2048m,
                Longitude = 55.2708m
            });
            knownLocations.Add(UiStrings.RiyadhKey(), new GeoLocation {
                Query = UiStrings.RiyadhKey(),
                Name = UiStrings.RiyadhName(),
                Country = UiStrings.SaudiCountry(),
                Admin1 = UiStrings.RiyadhName(),
                Timezone = UiStrings.RiyadhTimezone(),
                Latitude = 24.7136m,
                Longitude = 46.6753m
            });
            knownLocations.Add(UiStrings.RiyadhAltKey(), new GeoLocation {
                Query = UiStrings.RiyadhName(),
                Name = UiStrings.RiyadhName(),
                Country = UiStrings.SaudiCountry(),
                Admin1 = UiStrings.RiyadhName(),
                Timezone = UiStrings.RiyadhTimezone(),
                Latitude = 24.7136m,
                Longitude = 46.6753m
            });
            // Cairo's name and region come from UiStrings.DefaultFontFamily(), as they do in
            // LocalizeCityForOpenWeather and GetPreferredCityName, which keeps the three tables
            // matching.
            knownLocations.Add(UiStrings.CairoAltKey1(), new GeoLocation {
                Query = UiStrings.CairoKey(),
                Name = UiStrings.DefaultFontFamily(),
                Country = UiStrings.EgyptCountry(),
                Admin1 = UiStrings.DefaultFontFamily(),
                Timezone = UiStrings.CairoTimezone(),
                Latitude = 30.0444m,
                Longitude = 31.2357m
            });
            knownLocations.Add(UiStrings.CairoKey(), new GeoLocation {
                Query = UiStrings.CairoKey(),
                Name = UiStrings.DefaultFontFamily(),
                Country = UiStrings.EgyptCountry(),
                Admin1 = UiStrings.DefaultFontFamily(),
                Timezone = UiStrings.CairoTimezone(),
                Latitude = 30.0444m,
                Longitude = 31.2357m
            });
            knownLocations.Add(UiStrings.CairoAltKey2(), new GeoLocation {
                Query = UiStrings.DefaultFontFamily(),
                Name = UiStrings.DefaultFontFamily(),
                Country = UiStrings.EgyptCountry(),
                Admin1 = UiStrings.DefaultFontFamily(),
                Timezone = UiStrings.CairoTimezone(),
                Latitude = 30.0444m,
                Longitude = 31.2357m
            });
            knownLocations.Add(UiStrings.TehranKey(), new GeoLocation {
                Query = UiStrings.TehranKey(),
                Name = UiStrings.TehranName(),
                Country = UiStrings.IranCountry(),
                Admin1 = UiStrings.TehranName(),
                Timezone = UiStrings.TehranTimezone(),
                Latitude = 35.6892m,
                Longitude = 51.3890m
            });
            knownLocations.Add(UiStrings.TehranAltKey(), new GeoLocation {
                Query = UiStrings.TehranName(),
                Name = UiStrings.TehranName(),
                Country = UiStrings.IranCountry(),
                Admin1 = UiStrings.TehranName(),
                Timezone = UiStrings.TehranTimezone(),
                Latitude = 35.6892m,
                Longitude = 51.3890m
            });
            GeoLocation cachedLocation;
            if (!knownLocations.TryGetValue(key, out cachedLocation))
            {
                return null;
            }

            return cachedLocation;
        }

        /// <summary>
        /// Returns false when this path is skipped: a blank query, no localized name, no API key,
        /// an empty reply, or a reply missing main or a first weather entry. Returns true on
        /// success and also after an exception, with a Failure result, so GetCurrentWeather does
        /// not then fall back to the forecast service.
        /// </summary>
        private bool TryGetOpenWeatherMapWeather(string city, out LookupResult result)
        {
            result = null;
            string queryCity = NormalizeCity(city);
            if (string.IsNullOrWhiteSpace(queryCity))
            {
                return false;
            }

            string localizedCity = LocalizeCityForOpenWeather(queryCity);
            if (string.IsNullOrWhiteSpace(localizedCity))
            {
                return false;
            }

            string weatherApiKey = GetOpenWeatherApiKey();
            if (string.IsNullOrWhiteSpace(weatherApiKey))
            {
                return false;
            }

            try
            {
                // City and key are escaped for the query string, and the key travels as part of
                // the request URL.
                string url = UiStrings.OpenWeatherUrlPrefix() + Uri.EscapeDataString(localizedCity) + UiStrings.OpenWeatherKeyParameter() + Uri.EscapeDataString(weatherApiKey) + UiStrings.OpenWeatherUrlSuffix();
                Dictionary<string, object> root = ParseJsonObject(DownloadString(url));
                // An empty object counts as skipped, which lets GetCurrentWeather try the forecast
                // path.
                if (root == null || root.Count == 0)
                {
                    return false;
                }

                Dictionary<string, object> main = root.ContainsKey(UiStrings.MainKey()) ? root[UiStrings.MainKey()] as Dictionary<string, object> : null;
                IList weatherArray = root.ContainsKey(UiStrings.WeatherKey()) ? root[UiStrings.WeatherKey()] as IList : null;
                Dictionary<string, object> weatherDetails = weatherArray != null && weatherArray.Count > 0 ? weatherArray[0] as Dictionary<string, object> : null;
                if (main == null || weatherDetails == null)
                {
                    return false;
                }

                // The shown city prefers the alias from GetPreferredCityName, checking the
                // service's returned name first and then the name that was sent.
                string resolvedCity = GetPreferredCityName(ToText(GetValue(root, UiStrings.NameKey())), localizedCity);
                string weatherDescription = TranslateWeatherDescription(ToText(GetValue(weatherDetails, UiStrings.DescriptionKey())));
                // Only the description and the temperature are taken from this reply, so this text
                // is shorter than the forecast-based one.
                decimal temperature = ToDecimal(GetValue(main, UiStrings.TempKey()));

                StringBuilder builder = new StringBuilder();
                builder.AppendLine(UiStrings.WeatherHeaderPrefix() + resolvedCity + UiStrings.ColonSuffix());
                builder.AppendLine();
                builder.AppendLine(UiStrings.WeatherConditionLabel() + weatherDescription);
                builder.AppendLine(UiStrings.TemperatureLabel() + temperature.ToString(UiStrings.DecimalFormat(), CultureInfo.InvariantCulture) + UiStrings.DegreesSuffix());

                result = Success(builder.ToString().TrimEnd(), resolvedCity);
                return true;
            }
            catch (Exception ex)
            {
                LogException(ex, UiStrings.OpenWeatherLogSource(), UiStrings.OpenWeatherLogOperation());
                result = Failure(UiStrings.OpenWeatherErrorPrefix() + DescribeError(ex));
                return true;
            }
        }

        /// <summary>
        /// Maps each known alias to the city name sent to OpenWeather; any other query is returned
        /// with whitespace runs collapsed and trimmed. Like the known-location table, it is rebuilt
        /// on every call, and a duplicate key would make Add throw.
        /// </summary>
        private static string LocalizeCityForOpenWeather(string normalizedCity)
        {
            Dictionary<string, string> localizedCities = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            localizedCities.Add(UiStrings.BaghdadKey(), UiStrings.BaghdadName());
            localizedCities.Add(UiStrings.BaghdadAltKey(), UiStrings.BaghdadName());
            localizedCities.Add(UiStrings.RiyadhKey(), UiStrings.RiyadhName());
            localizedCities.Add(UiStrings.RiyadhAltKey(), UiStrings.RiyadhName());
            localizedCities.Add(UiStrings.CairoAltKey1(), UiStrings.DefaultFontFamily());
            localizedCities.Add(UiStrings.CairoKey(), UiStrings.DefaultFontFamily());
            localizedCities.Add(UiStrings.CairoAltKey2(), UiStrings.DefaultFontFamily());
            localizedCities.Add(UiStrings.DubaiKey(), UiStrings.DubaiName());
            localizedCities.Add(UiStrings.DubaiAltKey(), UiStrings.DubaiName());
            localizedCities.Add(UiStrings.IstanbulKey(), UiStrings.IstanbulName());
            localizedCities.Add(UiStrings.IstanbulAltKey(), UiStrings.IstanbulName());
            localizedCities.Add(UiStrings.TehranKey(), UiStrings.TehranName());
            localizedCities.Add(UiStrings.TehranAltKey(), UiStrings.TehranName());
            localizedCities.Add(UiStrings.LondonKey(), UiStrings.LondonName());
            localizedCities.Add(UiStrings.LondonAltKey(), UiStrings.LondonName());
            localizedCities.Add(UiStrings.NajafKey(), UiStrings.NajafName());
            localizedCities.Add(UiStrings.NajafAltKey(), UiStrings.NajafName());
            localizedCities.Add(UiStrings.KarbalaKey(), UiStrings.KarbalaName());
            localizedCities.Add(UiStrings.KarbalaAltKey(), UiStrings.KarbalaName());
            localizedCities.Add(UiStrings.BasraKey(), UiStrings.BasraName());
            localizedCities.Add(UiStrings.BasraAltKey1(), UiStrings.BasraName());
            localizedCities.Add(UiStrings.BasraAltKey2(), UiStrings.BasraName());
            localizedCities.Add(UiStrings.BasraAltKey3(), UiStrings.BasraName());
            string key = NormalizeCity(normalizedCity).ToLowerInvariant();
            string localizedCity;

            if (localizedCities.TryGetValue(key, out localizedCity))
            {
                return localizedCity;
            }

            return Regex.Replace(normalizedCity, UiStrings.WhitespacePattern(), UiStrings.FieldSeparator()).Trim();
        }

        /// <summary>
        /// Works in the opposite direction to LocalizeCityForOpenWeather: maps a localized city
        /// name back to the alias used for display, checking the returned name before the fallback.
        /// An unmapped name is returned as given and is not trimmed; the fallback is used only when
        /// the returned name is blank.
        /// </summary>
        private static string GetPreferredCityName(string resolvedCity, string fallbackCity)
        {
            Dictionary<string, string> preferredNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            preferredNames.Add(UiStrings.BaghdadName(), UiStrings.BaghdadKey());
            preferredNames.Add(UiStrings.RiyadhName(), UiStrings.RiyadhKey());
            preferredNames.Add(UiStrings.DefaultFontFamily(), UiStrings.CairoKey());
            preferredNames.Add(UiStrings.DubaiName(), UiStrings.DubaiKey());
            preferredNames.Add(UiStrings.IstanbulName(), UiStrings.IstanbulPreferredName());
            preferredNames.Add(UiStrings.TehranName(), UiStrings.TehranKey());
            preferredNames.Add(UiStrings.LondonName(), UiStrings.LondonKey());
            preferredNames.Add(UiStrings.NajafName(), UiStrings.NajafKey());
            preferredNames.Add(UiStrings.KarbalaName(), UiStrings.KarbalaKey());
            preferredNames.Add(UiStrings.BasraName(), UiStrings.BasraKey());
            string preferredName;
            if (!string.IsNullOrWhiteSpace(resolvedCity) && preferredNames.TryGetValue(resolvedCity.Trim(), out preferredName))
            {
                return preferredName;
            }

            if (!string.IsNullOrWhiteSpace(fallbackCity) && preferredNames.TryGetValue(fallbackCity.Trim(), out preferredName))
            {
                return preferredName;
            }

            if (!string.IsNullOrWhiteSpace(resolvedCity))
            {
                return resolvedCity;
            }

            return fallbackCity;
        }

        /// <summary>
        /// Looks up the description case-insensitively among sixteen pairs. A blank description
        /// becomes DescriptionFallback before the lookup, and an unmatched one is returned trimmed.
        /// </summary>
        private static string TranslateWeatherDescription(string weatherDescription)
        {
            Dictionary<string, string> localizedDescriptions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            localizedDescriptions.Add(UiStrings.WeatherDescription1(), UiStrings.LocalizedWeatherDescription1());
            localizedDescriptions.Add(UiStrings.WeatherDescription2(), UiStrings.LocalizedWeatherDescription2());
            localizedDescriptions.Add(UiStrings.WeatherDescription3(), UiStrings.LocalizedWeatherDescription3());
            localizedDescriptions.Add(UiStrings.WeatherDescription4(), UiStrings.LocalizedWeatherDescription4());
            localizedDescriptions.Add(UiStrings.WeatherDescription5(), UiStrings.LocalizedWeatherDescription5());
            localizedDescriptions.Add(UiStrings.WeatherDescription6(), UiStrings.LocalizedWeatherDescription6());
            localizedDescriptions.Add(UiStrings.WeatherDescription7(), UiStrings.LocalizedWeatherDescription7());
            localizedDescriptions.Add(UiStrings.WeatherDescription8(), UiStrings.LocalizedWeatherDescription8());
            localizedDescriptions.Add(UiStrings.WeatherDescription9(), UiStrings.LocalizedWeatherDescription9());
            localizedDescriptions.Add(UiStrings.WeatherDescription10(), UiStrings.LocalizedWeatherDescription10());
            localizedDescriptions.Add(UiStrings.WeatherDescription11(), UiStrings.LocalizedWeatherDescription11());
            localizedDescriptions.Add(UiStrings.WeatherDescription12(), UiStrings.LocalizedWeatherDescription12());
            localizedDescriptions.Add(UiStrings.WeatherDescription13(), UiStrings.LocalizedWeatherDescription13());
            localizedDescriptions.Add(UiStrings.WeatherDescription14(), UiStrings.LocalizedWeatherDescription14());
            localizedDescriptions.Add(UiStrings.WeatherDescription15(), UiStrings.LocalizedWeatherDescription15());
            localizedDescriptions.Add(UiStrings.WeatherDescription16(), UiStrings.LocalizedWeatherDescription16());

            string normalizedDescription = ValueOrDefault(weatherDescription, UiStrings.DescriptionFallback());
            string localizedDescription;
            if (!localizedDescriptions.TryGetValue(normalizedDescription, out localizedDescription))
            {
                return normalizedDescription;
            }

            return localizedDescription;
        }

        /// <summary>
        /// Performs one synchronous GET and returns the body as cleaned text. A non-success HTTP
        /// status surfaces as a WebException from GetResponse, which DescribeError turns into an
        /// HTTP status message.
        /// </summary>
        private static string DownloadString(string url)
        {
            // This assignment sets the protocol for all later HttpWebRequest calls in the process,
            // not only this request.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = UiStrings.HttpGetMethod();
            // Timeout covers obtaining the response and ReadWriteTimeout covers each read of the
            // body, both 12 seconds, so one call can take longer than 12 seconds in total.
            request.Timeout = 12000;
            request.ReadWriteTimeout = 12000;
            request.UserAgent = UiStrings.HttpUserAgent();
            request.Accept = UiStrings.HttpAccept();
            // Automatic decompression is off; the Content-Encoding header is checked by hand
            // below, with gzip tested before deflate.
            request.AutomaticDecompression = DecompressionMethods.None;
            IWebProxy proxy = WebRequest.DefaultWebProxy;
            if (proxy != null)
            {
                // Gives the default proxy the current user's default credentials so that a proxy
                // requiring sign-in accepts the request.
                proxy.Credentials = CredentialCache.DefaultCredentials;
                request.Proxy = proxy;
            }

            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                using (Stream responseStream = response.GetResponseStream())
                {
                    if (responseStream == null)
                    {
                        return string.Empty;
                    }

                    Stream bodyStream = responseStream;
                    // A missing header becomes empty. The lower-cased header is matched as a
                    // substring, so a value that mentions gzip anywhere selects GZipStream.
                    string contentEncoding = (response.ContentEncoding ?? string.Empty).ToLowerInvariant();
                    if (contentEncoding.Contains(UiStrings.GzipEncoding()))
                    {
                        bodyStream = new GZipStream(responseStream, CompressionMode.Decompress);
                    }
                    else if (contentEncoding.Contains(UiStrings.DeflateEncoding()))
                    {
                        bodyStream = new DeflateStream(responseStream, CompressionMode.Decompress);
                    }

                    // Disposing a decompression stream also closes the response stream it wraps;
                    // the outer using then disposes that stream again, which stream Dispose
                    // allows.
                    using (bodyStream)
                    {
                        using (MemoryStream buffer = new MemoryStream())
                        {
                            bodyStream.CopyTo(buffer);
                            // The whole body is buffered before decoding so that DecodeBody can
                            // retry the same bytes with several encodings.
                            return StripJsonProtection(DecodeBody(buffer.ToArray(), GetResponseEncoding(response)));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Tries the response's charset, then UTF-8, then three fixed code pages, and returns the
        /// first decoding that is not blank. Encoding.UTF8 substitutes replacement characters for
        /// invalid bytes instead of throwing, so the code pages are reached only when the earlier
        /// decodings are blank. Empty input returns an empty string without decoding.
        /// </summary>
        private static string DecodeBody(byte[] body, Encoding preferredEncoding)
        {
            if (body == null || body.Length == 0)
            {
                return string.Empty;
            }

            List<Encoding> encodings = new List<Encoding>();
            if (preferredEncoding != null)
            {
                encodings.Add(preferredEncoding);
            }

            encodings.Add(Encoding.UTF8);
            encodings.Add(Encoding.GetEncoding(1256));
            encodings.Add(Encoding.GetEncoding(28596));
            encodings.Add(Encoding.GetEncoding(1252));
            foreach (Encoding encoding in encodings)
            {
                try
                {
                    string text = encoding.GetString(body);
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        return text;
                    }
                }
                catch (ArgumentException)
                {
                }
            }

            return Encoding.UTF8.GetString(body);
        }

        /// <summary>
        /// Uses the charset from the response headers. A blank charset, an unknown name
        /// (ArgumentException) or an unsupported one (NotSupportedException) gives UTF-8.
        /// </summary>
        private static Encoding GetResponseEncoding(HttpWebResponse response)
        {
            try
            {
                string characterSet = response != null ? response.CharacterSet : null;
                if (!string.IsNullOrWhiteSpace(characterSet))
                {
                    return Encoding.GetEncoding(characterSet.Trim());
                }
            }
            catch (ArgumentException)
            {
            }
            catch (NotSupportedException)
            {
            }

            return Encoding.UTF8;
        }

        /// <summary>
        /// Trims whitespace, then any leading or trailing byte-order marks and left-to-right or
        /// right-to-left marks, removes every match of ResponseNoisePattern and trims again. Null
        /// or empty input gives an empty string. The method runs in DownloadString and again before
        /// parsing.
        /// </summary>
        private static string StripJsonProtection(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }

            return Regex.Replace(text.Trim().Trim(new char[] { '\uFEFF', '\u200F', '\u200E' }), UiStrings.ResponseNoisePattern(), string.Empty).Trim();
        }

        /// <summary>
        /// Compares only the start of the trimmed text with the object and array openers; the rest
        /// of the text is not validated.
        /// </summary>
        private static bool LooksLikeJson(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            string trimmed = text.TrimStart();
            return trimmed.StartsWith(UiStrings.JsonObjectStart()) || trimmed.StartsWith(UiStrings.JsonArrayStart());
        }

        /// <summary>
        /// Throws InvalidOperationException when the text does not start like JSON, and the
        /// serializer throws ArgumentException for malformed JSON after a valid opener. Valid JSON
        /// whose top level is not an object, such as an array, returns null, so callers test for
        /// null.
        /// </summary>
        private Dictionary<string, object> ParseJsonObject(string json)
        {
            string cleaned = StripJsonProtection(json);
            if (!LooksLikeJson(cleaned))
            {
                throw new InvalidOperationException(UiStrings.InvalidJsonMessage());
            }

            return _json.DeserializeObject(cleaned) as Dictionary<string, object>;
        }

        /// <summary>
        /// Returns null when the top-level value is not an array.
        /// </summary>
        private IList ParseJsonArray(string json)
        {
            // Text that does not start like JSON throws InvalidOperationException, as in
            // ParseJsonObject.
            string cleaned = StripJsonProtection(json);
            if (!LooksLikeJson(cleaned))
            {
                throw new InvalidOperationException(UiStrings.InvalidJsonMessage());
            }

            return _json.DeserializeObject(cleaned) as IList;
        }

        /// <summary>
        /// Cleans a user query: replaces three noise strings and every stop word with
        /// FieldSeparator, folds Arabic letter variants, collapses whitespace and trims. Null
        /// becomes an empty string. The known-city and OpenWeather tables are searched with this
        /// method's output, so their keys only match if they come through it unchanged.
        /// </summary>
        private static string NormalizeCity(string text)
        {
            string normalized = text ?? string.Empty;
            normalized = normalized
                .Replace(UiStrings.QueryNoise1(), UiStrings.FieldSeparator())
                .Replace(UiStrings.QueryNoise2(), UiStrings.FieldSeparator())
                .Replace(UiStrings.QueryNoise3(), UiStrings.FieldSeparator());
            // The list also contains WeatherKey and TimeKey, the JSON field names read elsewhere,
            // so those words are removed from queries too.
            string[] stopWords = new string[] {
                UiStrings.StopWord1(), UiStrings.StopWord2(), UiStrings.StopWord3(), UiStrings.StopWord4(), UiStrings.StopWord5(),
                UiStrings.StopWord6(), UiStrings.StopWord7(), UiStrings.StopWord8(), UiStrings.WeatherKey(), UiStrings.StopWord9(),
                UiStrings.TimeKey(), UiStrings.StopWord10(), UiStrings.StopWord11(), UiStrings.StopWord12(), UiStrings.StopWord13(),
                UiStrings.StopWord14(), UiStrings.StopWord15(), UiStrings.StopWord16(), UiStrings.StopWord17(), UiStrings.StopWord18(),
                UiStrings.StopWord19(), UiStrings.StopWord20(), UiStrings.StopWord21(), UiStrings.StopWord22(), UiStrings.StopWord23(),
                UiStrings.StopWord24(), UiStrings.StopWord25(), UiStrings.StopWord26(), UiStrings.StopWord27(), UiStrings.StopWord28(),
                UiStrings.StopWord29(), UiStrings.StopWord30(), UiStrings.StopWord31(), UiStrings.StopWord32(), UiStrings.StopWord33(),
                UiStrings.StopWord34(), UiStrings.StopWord35(), UiStrings.StopWord36()
            };

            for (int prefixIndex = 0; prefixIndex < stopWords.Length; prefixIndex++)
            {
                // Regex.Escape makes each stop word match as literal text, anywhere and
                // case-insensitively, so a stop word inside a longer word is replaced as well.
                // Order matters, because an earlier replacement can break or create a later match.
                normalized = Regex.Replace(normalized, Regex.Escape(stopWords[prefixIndex]), UiStrings.FieldSeparator(), RegexOptions.IgnoreCase);
            }

            // Folds alef with hamza above, hamza below or madda into bare alef, teh marbuta into
            // heh, and alef maksura into yeh, so spelling variants of one name compare equal.
            normalized = normalized
                .Replace('أ', 'ا')
                .Replace('إ', 'ا')
                .Replace('آ', 'ا')
                .Replace('ة', 'ه')
                .Replace('ى', 'ي');

            normalized = Regex.Replace(normalized, UiStrings.WhitespacePattern(), UiStrings.FieldSeparator()).Trim();
            return normalized;
        }

        /// <summary>
        /// Returns the first value that is not null or whitespace, trimmed, or null when there is
        /// none. Callers use both the params form and an explicit array.
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            if (values == null)
            {
                return null;
            }

            for (int index = 0; index < values.Length; index++)
            {
                if (!string.IsNullOrWhiteSpace(values[index]))
                {
                    return values[index].Trim();
                }
            }

            return null;
        }

        /// <summary>
        /// Checks timeout, name-resolution, connection and TLS failures first, then the numeric
        /// HTTP status when a response came back; a 404, for example, gives HttpStatusPrefix
        /// followed by "404". Everything else, including other WebException statuses without a
        /// response, goes to DaqiqErrorHandling.ToUserFriendlyMessage with the integration
        /// category.
        /// </summary>
        private static string DescribeError(Exception ex)
        {
            if (ex == null)
            {
                return UiStrings.UnknownErrorMessage();
            }

            WebException webException = ex as WebException;
            if (webException != null)
            {
                if (webException.Status == WebExceptionStatus.Timeout)
                {
                    return UiStrings.TimeoutMessage();
                }

                if (webException.Status == WebExceptionStatus.NameResolutionFailure)
                {
                    return UiStrings.NameResolutionMessage();
                }

                if (webException.Status == WebExceptionStatus.ConnectFailure)
                {
                    return UiStrings.ConnectFailureMessage();
                }

                if (webException.Status == WebExceptionStatus.TrustFailure || webException.Status == WebExceptionStatus.SecureChannelFailure)
                {
                    return UiStrings.SecureChannelMessage();
                }

                if (webException.Response is HttpWebResponse)
                {
                    HttpWebResponse webResponse = (HttpWebResponse)webException.Response;
                    return UiStrings.HttpStatusPrefix() + ((int)webResponse.StatusCode).ToString(CultureInfo.InvariantCulture);
                }
            }

            return DaqiqErrorHandling.ToUserFriendlyMessage(ex, UiStrings.IntegrationErrorFallback(), DaqiqErrorCategory.Integration);
        }

        /// <summary>
        /// Maps the forecast's numeric weather codes to text, with grouped codes sharing one
        /// message; 45/48 and 95 reuse strings that TranslateWeatherDescription also returns. An
        /// unlisted code gives WeatherCodeUnknown, while a missing code arrives here as 0.
        /// </summary>
        private static string DescribeWeatherCode(int code)
        {
            switch (code)
            {
                case 0: return UiStrings.WeatherCodeClearSky();
                case 1: return UiStrings.WeatherCodeMainlyClear();
                case 2: return UiStrings.WeatherCodePartlyCloudy();
                case 3: return UiStrings.WeatherCodeOvercast();
                case 45:
                case 48: return UiStrings.LocalizedWeatherDescription9();
                case 51:
                case 53:
                case 55: return UiStrings.WeatherCodeDrizzle();
                case 56:
                case 57: return UiStrings.WeatherCodeFreezingDrizzle();
                case 61:
                case 63:
                case 65: return UiStrings.WeatherCodeRain();
                case 66:
                case 67: return UiStrings.WeatherCodeFreezingRain();
                case 71:
                case 73:
                case 75: return UiStrings.WeatherCodeSnowfall();
                case 77: return UiStrings.WeatherCodeSnowGrains();
                case 80:
                case 81:
                case 82: return UiStrings.WeatherCodeRainShowers();
                case 85:
                case 86: return UiStrings.WeatherCodeSnowShowers();
                case 95: return UiStrings.LocalizedWeatherDescription7();
                case 96:
                case 99: return UiStrings.WeatherCodeThunderstormHail();
                default: return UiStrings.WeatherCodeUnknown();
            }
        }

        /// <summary>
        /// Maps each day to its localized name, starting from Saturday. The default branch runs
        /// only for values outside the enum and returns the enum's own text.
        /// </summary>
        private static string GetDayName(DayOfWeek day)
        {
            switch (day)
            {
                case DayOfWeek.Saturday: return UiStrings.DayNameSaturday();
                case DayOfWeek.Sunday: return UiStrings.DayNameSunday();
                case DayOfWeek.Monday: return UiStrings.DayNameMonday();
                case DayOfWeek.Tuesday: return UiStrings.DayNameTuesday();
                case DayOfWeek.Wednesday: return UiStrings.DayNameWednesday();
                case DayOfWeek.Thursday: return UiStrings.DayNameThursday();
                case DayOfWeek.Friday: return UiStrings.DayNameFriday();
                default: return day.ToString();
            }
        }

        /// <summary>
        /// Keeps the text before the first space, so "04:12 (+03)" gives "04:12". A leading space
        /// makes pos 0, and the whole value is trimmed instead; blank input gives EmptyMarker.
        /// </summary>
        private static string TrimTime(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return UiStrings.EmptyMarker();
            }

            int pos = value.IndexOf(' ');
            if (pos <= 0)
            {
                return value.Trim();
            }

            return value.Substring(0, pos).Trim();
        }

        /// <summary>
        /// Returns null for a null dictionary or a missing key, which lets chains of lookups
        /// continue without KeyNotFoundException.
        /// </summary>
        private static object GetValue(Dictionary<string, object> dictionary, string key)
        {
            if (dictionary == null || !dictionary.ContainsKey(key))
            {
                return null;
            }

            return dictionary[key];
        }

        /// <summary>
        /// Null stays null. Other values convert with the invariant culture, so a deserialized
        /// decimal keeps '.' as its separator.
        /// </summary>
        private static string ToText(object obj)
        {
            if (obj == null)
            {
                return null;
            }

            return Convert.ToString(obj, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Missing or DBNull gives 0. Otherwise the value is printed invariantly and parsed with
        /// NumberStyles.Any; if that fails, Convert.ToInt32 rounds a fractional number to an
        /// integer and throws for text that is not numeric.
        /// </summary>
        private static int ToInt(object obj)
        {
            if (obj == null || obj == DBNull.Value)
            {
                return 0;
            }

            int value;
            if (int.TryParse(Convert.ToString(obj, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out value))
            {
                return value;
            }

            return Convert.ToInt32(obj, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Follows the same pattern as ToInt: missing or DBNull gives 0m, and a JSON 21.4 prints as
        /// "21.4" and parses to 21.4m. Values that still fail to parse go to Convert.ToDecimal,
        /// which can throw.
        /// </summary>
        private static decimal ToDecimal(object obj)
        {
            if (obj == null || obj == DBNull.Value)
            {
                return 0m;
            }

            decimal value;
            if (decimal.TryParse(Convert.ToString(obj, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out value))
            {
                return value;
            }

            return Convert.ToDecimal(obj, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// LocationDisplay carries the resolved place name shown alongside the text.
        /// </summary>
        private static LookupResult Success(string text, string locationDisplay)
        {
            return new LookupResult {
                Success = true,
                Text = text,
                LocationDisplay = locationDisplay
            };
        }

        /// <summary>
        /// Failures leave LocationDisplay unset, so it carries nothing when Success is false.
        /// </summary>
        private static LookupResult Failure(string text)
        {
            return new LookupResult {
                Success = false,
                Text = text
            };
        }

        /// <summary>
        /// Holds one day's timings as display text already shortened by TrimTime, together with the
        /// method title and midnight.
        /// </summary>
        private sealed class PrayerTimeSet
        {
            public string MethodTitle { get; set; }

            public string Fajr { get; set; }

            public string Sunrise { get; set; }

            public string Dhuhr { get; set; }

            public string Asr { get; set; }

            public string Maghrib { get; set; }

            public string Isha { get; set; }

            public string Midnight { get; set; }
        }

        /// <summary>
        /// Converts the SchoolScope into a method number and title, then hands the download to the
        /// owning service. As a nested class, it can call the owner's private members.
        /// </summary>
        private sealed class PrayerTimesProvider : IPrayerTimesProvider
        {
            private readonly PrayerTimeService _owner;

            public PrayerTimesProvider(PrayerTimeService owner)
            {
                _owner = owner;
            }

            public PrayerTimeSet Calculate(GeoLocation location, SchoolScope method)
            {
                int calculationMethod = GetCalculationMethod(method);
                string methodTitle = GetMethodTitle(method);
                return _owner.FetchPrayerTimes(location, calculationMethod, methodTitle);
            }
        }

        /// <summary>
        /// Private seam between the service and its prayer-time source; within the class, the
        /// nested provider is its only implementation.
        /// </summary>
        private interface IPrayerTimesProvider
        {
            PrayerTimeSet Calculate(GeoLocation location, SchoolScope method);
        }
    }
}
