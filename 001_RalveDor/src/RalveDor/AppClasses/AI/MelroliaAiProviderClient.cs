/*
 * Declares the two AI provider kinds and an exception for provider failures. It also exposes both
 * under global alias names, so any file in the project can refer to them by those aliases.
 */
global using DaqiqAiProvider = RalveDor.AppClasses.AI.MelroliaAiProvider;
global using DaqiqAiProviderException = RalveDor.AppClasses.AI.MelroliaAiProviderException;
using System;
using System.Net.Http;
using System.Web.Script.Serialization;
using RalveDor.Models;

namespace RalveDor.AppClasses.AI
{
    public enum MelroliaAiProvider
    {
        Groq,
        OpenAiCompatible
    }

    public sealed class MelroliaAiProviderException : Exception
    {
        public string ProviderDetail { get; set; } = "";

        public MelroliaAiProviderException(string message) : base(message) { }
        public MelroliaAiProviderException(string message, Exception inner) : base(message, inner) { }

        /// <summary>
        /// A null provider detail is stored as an empty string. No constructor sets IsModelMissing,
        /// so code that throws this exception has to set it afterward.
        /// </summary>
        public MelroliaAiProviderException(string message, int statusCode, string providerDetail)
            : base(message)
        {
            StatusCode = statusCode;
            ProviderDetail = providerDetail ?? "";
        }

        public int StatusCode { get; set; }
        public bool IsModelMissing { get; set; }
    }
}
