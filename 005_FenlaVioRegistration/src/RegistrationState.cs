/*
 * Lists the outcomes a registration check can report.
 */
namespace FenlaVio.Registration
{
    public enum RegistrationState
    {
        /// <summary>
        /// As the first member it has value 0, the enum's default.
        /// </summary>
        ProductNotFound,
        IsNotRegistered,
        IsRegistered,
        RegistrationHasExpired,
        RegistrationDoesNotMatchProduct,
        RegistrationIsNotValid,
        SignatureIsNotValid
    }
}
