/*
 * Carries a value of type T together with an optional error message and exception, and reports
 * failure when either is set.
 */
using System;

namespace WindowTop.DataUnits
{
    public class Result<T>
    {
        private T resultValue; public T Value { get => resultValue; set => resultValue = value; }
        private string errorMessage;
        public string ErrorMessage => errorMessage;
        public void SetErrorMessage(string message) { errorMessage = message; }
        private Exception exception;
        public Exception GetException() { return exception; }
        public void SetException(Exception error) { exception = error; }
        /// <summary>
        /// The value plays no part here, so a result can hold a value and still report an error.
        /// </summary>
        public bool IsFailed => GetException() != null || ErrorMessage != null;
        /// <summary>
        /// The exception's message is copied as the error message, so a null exception throws
        /// NullReferenceException.
        /// </summary>
        public Result(Exception error, T value) : this(value)
        {
            SetException(error);
            SetErrorMessage(error.Message);
        }
        public Result(string message, T value) : this(value)
        {
            SetErrorMessage(message);
        }
        /// <summary>
        /// Value stays default(T), while IsFailed is true unless the message passed is null.
        /// </summary>
        public Result(string message)
        {
            SetErrorMessage(message);
        }
        public Result(T value)
        {
            Value = value;
        }
    }
}
