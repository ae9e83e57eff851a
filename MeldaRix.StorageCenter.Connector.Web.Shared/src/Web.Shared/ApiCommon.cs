using System.Collections.Generic;
using Newtonsoft.Json;

namespace MeldaRix.StorageCenter.Web.Shared.ApiCommon
{
    public enum OutputFormat
    {
        Json
    }

    public enum ApiErrorCode
    {
        GeneralError,
        UploadFileFail
    }

    public class ApiError
    {
        public ApiError(string message)
            : this(ApiErrorCode.GeneralError, message)
        {
        }

        public ApiError(ApiErrorCode code, string message)
        {
            Code = code;
            Message = message;
        }

        public ApiErrorCode Code { get; private set; }
        public string Message { get; private set; }
    }

    /// <summary>One entry of a compound answer: named values, written as a JSON object.</summary>
    public class CompoundResponse : Dictionary<string, object>
    {
    }

    /// <summary>The answers of the upload handlers: {"error":false,"value":...}.</summary>
    public static class ApiHelper
    {
        public static string ConvertSuccess(OutputFormat format, object value)
        {
            return JsonConvert.SerializeObject(new { error = false, value = value });
        }

        public static string ConvertSuccessCompoundArray(OutputFormat format, string structureName, CompoundResponse[] items)
        {
            return ConvertSuccess(format, new Dictionary<string, CompoundResponse[]> { { structureName, items } });
        }
#if NETFRAMEWORK

        /// <summary>{"error":true,"errorMessage":...,"errorCode":...}, written to the current response.</summary>
        public static void WriteError(string message)
        {
            WriteError(ApiErrorCode.GeneralError, message);
        }

        public static void WriteError(ApiErrorCode code, string message)
        {
            var error = new ApiError(code, message);
            Write(JsonConvert.SerializeObject(new { error = true, errorMessage = error.Message, errorCode = error.Code.ToString() }));
        }

        public static void WriteSuccess(object value)
        {
            Write(ConvertSuccess(OutputFormat.Json, value));
        }

        public static void WriteSuccessCompoundArray(string structureName, CompoundResponse[] items)
        {
            Write(ConvertSuccessCompoundArray(OutputFormat.Json, structureName, items));
        }

        private static void Write(string json)
        {
            var response = System.Web.HttpContext.Current.Response;
            response.ContentType = "application/json";
            response.Write(json);
        }
#endif
    }
}
