/*
 * Holds an operation's outcome as a read-only flag, value and message, built only through the
 * three factory methods. A failure keeps a value as well, and a success always has a null message.
 */
namespace FenlaVio.Registration.ViewModels
{
    using System;

    /// <summary>
    /// The outcome of an operation: its value, and on failure the message.
    /// </summary>
    public class Result<T>
    {
        private Result(bool success, T value, string message)
        {
            Success = success;
            Value = value;
            Message = message;
        }

        public bool Success { get; }

        public T Value { get; }

        public string Message { get; }

        public static Result<T> Succeeded(T value) => new Result<T>(true, value, null);

        public static Result<T> Failed(string message, T value) => new Result<T>(false, value, message);

        /// <summary>
        /// A null exception throws NullReferenceException here.
        /// </summary>
        public static Result<T> Failed(Exception exception, T value) => new Result<T>(false, value, exception.Message);
    }
}
