/*
 * Keeps a process-wide collection of product registrations keyed by product id, and decides from a
 * stored registration XML whether each product is registered, invalid, mismatched or expired.
 * Static helpers (Add, Get, Update, State, IsRegistered) look up that shared collection and
 * delegate to the instance found. Instance methods build request XML from embedded templates, post
 * it to one of three web services, and report results either as awaited tasks or through
 * completion events. Each instance allows one request at a time through its own cancellation
 * source, which is also listed in a shared locked list so CancelAllApiRequests can reach every
 * pending request. The static constructor sets up first-chance exception logging and the minimum
 * date that the expiry check uses as a floor.
 */
using FenlaVio.Registration.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Xml.Linq;
using System.Xml.XPath;

namespace FenlaVio.Registration
{
    /// <summary>
    /// Instances are only created through the protected constructor, either by the static Add or by
    /// derived types, and a product id can appear at most once in the shared collection.
    /// </summary>
    public class Registration
    {
        /// <summary>
        /// Lower bound for ServerDate, set once in the static constructor; when the reported date
        /// falls before it, IsExpired treats every registration as expired, whatever its own
        /// expiration date.
        /// </summary>
        private static readonly DateTime MinServerDate;
        /// <summary>
        /// Shared by all instances and keyed by product id; the constructor throws on a duplicate
        /// id, while Add returns the existing entry instead.
        /// </summary>
        private static readonly ProductRegistrationCollection ProductRegistrationCollection;
        /// <summary>
        /// Cancellation sources of every request in progress on any instance; the token-less Task
        /// methods add and remove entries, and CancelAllApiRequests cancels them, always under
        /// CancellationTokenSourcesLock.
        /// </summary>
        private static readonly List<CancellationTokenSource> CancellationTokenSources;
        /// <summary>
        /// Guards every read and write of CancellationTokenSources, because requests on different
        /// instances and CancelAllApiRequests touch the same list.
        /// </summary>
        private static readonly object CancellationTokenSourcesLock;
        /// <summary>
        /// The three service URIs are static but exposed through instance properties, so setting
        /// one on any instance changes it for all instances, and every constructor call resets all
        /// three from AppSettings.
        /// </summary>
        private        static Uri              _commentApiUri;
        private static Uri _registrationApiUri;
        private static Uri _subscriptionApiUri;
        /// <summary>
        /// Reentrancy guard for FirstChanceException: any exception thrown while the handler writes
        /// the log raises the event again, and this flag makes that nested call return at once.
        /// </summary>
        private static volatile bool _insideFirstChanceExceptionHandler = false;

        /// <summary>
        /// Source for this instance's request in progress; null means no request is running, and
        /// the token-less Task methods refuse to start while it is set.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;

        static Registration()
        {
            // ReSharper disable once UseObjectOrCollectionInitializer
            ProductRegistrationCollection = new ProductRegistrationCollection();
            CancellationTokenSources = new List<CancellationTokenSource>();
            CancellationTokenSourcesLock = new object();

            // Creates a WPF Application when the process has none; the new object becomes
            // Application.Current, and OnExplicitShutdown keeps it from shutting down when windows
            // close.
            if (Application.Current == null)
            {
                // ReSharper disable once ObjectCreationAsStatement
                new Application {ShutdownMode = ShutdownMode.OnExplicitShutdown};
            }

            // Subscribes for every exception thrown anywhere in the app domain, including ones
            // that are later caught.
            AppDomain.CurrentDomain.FirstChanceException += FirstChanceException;

            // Reads the clock once and discards the value, so whatever NtpClock does on first
            // access happens during this type's initialization rather than on the first ServerDate
            // read.
            var unused = NtpClock.UtcNow;

            // MinimumServerDate allows previously applied date scramblers to be no longer honored
            if (DateTime.TryParse("2023-10-25", out DateTime minDate))
            {
                // Only the year of the parsed value is kept: a value in the middle of a year
                // becomes January 1 of that same year.
                MinServerDate = new DateTime(minDate.Year, 1, 1);
            }
            else
            {
                // Fallback used when TryParse, which reads the string under the current culture,
                // fails; the floor then comes from this fixed year.
                MinServerDate = new DateTime(2023, 1, 1);
            }
        }

        /// <summary>
        /// Throws on bad input rather than returning a Result; Add wraps it and turns those
        /// exceptions into failed results. With addToCollection false the object is built but Get,
        /// State and the other static lookups by id never find it.
        /// </summary>
        protected Registration(string productId, string platformType, int platformUserCount, string platformVersion, string siteName, bool isControllingProduct, bool enforcePlatformUserCount, RegistrationXml registrationXml, bool addToCollection)
        {
            if (string.IsNullOrWhiteSpace(productId))
            {
                throw new ArgumentNullException(nameof(productId));
            }

            // The duplicate check runs even when addToCollection is false, so a second object for
            // a registered id cannot be created either way.
            if (ProductRegistrationCollection.TryGetValue(productId, out Registration _))
            {
                throw new InvalidOperationException($"ProductRegistrationCollection already contains a registration for product id: {productId}");
            }

            if (string.IsNullOrWhiteSpace(platformType))
            {
                throw new ArgumentNullException(nameof(platformType));
            }

            if (string.IsNullOrWhiteSpace(platformVersion))
            {
                throw new ArgumentNullException(nameof(platformVersion));
            }

            // Overwrites the shared static URIs on every construction, replacing values set
            // earlier through the properties; an invalid address makes new Uri throw, which Add
            // reports as a failed result.
            CommentApiUri      = new Uri(AppSettings.CommentApiAddress);
            RegistrationApiUri = new Uri(AppSettings.RegistrationApiAddress);
            SubscriptionApiUri = new Uri(AppSettings.SubscriptionApiAddress);

            // These values are what RegistrationXmlMatchesProduct compares against and what the
            // request templates are filled from.
            ProductInformation = new ProductInformation(productId, platformType, platformVersion, isControllingProduct, enforcePlatformUserCount)
            {
                CustomerSiteName = siteName,
                PlatformUserCount = platformUserCount
            };

            // A null argument is replaced by an empty RegistrationXml so that RegistrationKeyHash,
            // IsExpired and OnIsModuleRegistered can read RegistrationXml without a null check.
            RegistrationXml = registrationXml ?? new RegistrationXml();

            if (addToCollection)
            {
                // Added only after every check and assignment succeeded, so a constructor that
                // throws leaves nothing in the collection.
                ProductRegistrationCollection.Add(this);
            }
        }

        /// <summary>
        /// Raised by the async void methods once per call, whether the request succeeded, failed or
        /// was cancelled; the event args carry the result, the request text, the error and the
        /// cancelled flag.
        /// </summary>
        public event EventHandler<GetRegistrationOnlineCompletedEventArgs>	GetRegistrationOnlineCompleted;
        public event EventHandler<EventArgs> GetSubscriptionCompleted;
        public event EventHandler<System.ComponentModel.AsyncCompletedEventArgs> SaveCommentCompleted;

		#region Properties

		public static string LicenseAgreement => Resources.FenlaVioLicenseAgreementTxt;

        public static string LicenseAgreementRtf => Resources.FenlaVioLicenseAgreementRtf;

        /// <summary>
        /// Returns a read-only copy of the <see cref="Registration">Registration</see> collection.
        /// </summary>
        /// <value>
        /// A collection of <see cref="Registration">Registration</see> objects.
        /// </value>
        public static ReadOnlyCollection<Registration> ProductRegistrations => new ReadOnlyCollection<Registration>(ProductRegistrationCollection.ToList());

        /// <summary>
        /// The Uri of the customer comment service. Included for internal testing purposes.
        /// For normal operation the default value should not be changed.
        /// </summary>
        public Uri CommentApiUri { get { return _commentApiUri; } set { _commentApiUri = value; } }

        /// <summary>
        /// Information about the product and platform.
        /// </summary>
        /// <value>
        /// <b>ProductInformation</b> returns a ProductInformation object that describes
        /// the product and platform version.
        /// </value>
        public ProductInformation ProductInformation { get; private set; }

        /// <summary>
        /// Backed by a static field, so the value is shared by every instance.
        /// </summary>
        public Uri RegistrationApiUri { get { return _registrationApiUri; } set { _registrationApiUri = value; } }

        public string RegistrationKeyHash
        {
            get
            {
                // Returns an empty string for an empty registration instead of reading the hash
                // from it.
                return RegistrationXml.IsEmpty ? string.Empty : RegistrationXml.RegistrationKeyHash;
            }
        }

        /// <summary>
        /// Returns the properties of the current registration.
        /// </summary>
        public RegistrationXml RegistrationXml { get; private set; }

        /// <summary>
        /// The current date received from the time server, or the local date if it cannot be determined.
        /// </summary>
        public virtual DateTime ServerDate
        {
            get
            {
                // NtpClock.UtcNow is nullable: a value is converted to local time and cut to its
                // date, and null falls back to the local machine's date. The property is virtual
                // so a derived type can supply another date.
                return NtpClock.UtcNow?.ToLocalTime().Date ?? DateTime.Today;
            }
        }

        /// <summary>
        /// The Uri of the subscription service. Included for internal testing purposes.
        /// For normal operation the default value should not be changed.
        /// </summary>
        public Uri SubscriptionApiUri { get { return _subscriptionApiUri; } set { _subscriptionApiUri = value; } }
        #endregion Properties

        #region Public Methods

        /// <summary>
        /// Same as the five-argument Add with enforcePlatformUserCount set to true, so the user
        /// count must match during product matching.
        /// </summary>
        public static Result<Registration> Add(string productId, string platformType, string platformVersion, bool isControllingProduct)
        {
            return Add(productId, platformType, platformVersion, isControllingProduct, true);
        }

        /// <summary>
        /// Returns a Result rather than throwing. A new registration starts with user count 0, no
        /// site name and an empty registration XML; until Update sets a site name,
        /// RegistrationXmlMatchesProduct returns false and the request builders that use the stored
        /// site name throw.
        /// </summary>
        public static Result<Registration> Add(string productId, string platformType, string platformVersion, bool isControllingProduct, bool enforcePlatformUserCount)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(productId))
                {
                    return Result<Registration>.Failed("'productId' cannot be null or empty.", null);
                }

                // An id that is already registered returns the existing object, and the remaining
                // arguments are ignored, even if they differ from what it was created with.
                if (ProductRegistrationCollection.TryGetValue(productId, out Registration existing))
                {
                    return Result<Registration>.Succeeded(existing);
                }

                if (string.IsNullOrWhiteSpace(platformType))
                {
                    return Result<Registration>.Failed("'platformType' cannot be null or empty.", null);
                }

                if (string.IsNullOrWhiteSpace(platformVersion))
                {
                    return Result<Registration>.Failed("'platformVersion' cannot be null or empty.", null);
                }

                // The constructor adds the new object to the shared collection itself, because
                // addToCollection is passed as true.
                return Result<Registration>.Succeeded(new Registration(productId, platformType, 0, platformVersion, null, isControllingProduct, enforcePlatformUserCount, null, true));
            }
            catch (Exception ex)
            {
                // Catches anything the constructor throws, such as an invalid service address, and
                // returns it as a failed result.
                return Result<Registration>.Failed(ex, null);
            }
        }

        /// <summary>
        /// Cancels the request in progress on every instance. The list is copied with ToArray and
        /// cancelled under the lock, and each token-less Task method removes its source under the
        /// same lock before disposing it, so no disposed source is cancelled here. When the send
        /// throws OperationCanceledException, the async void wrappers report cancelled as true.
        /// </summary>
        public static void CancelAllApiRequests()
        {
            lock (CancellationTokenSourcesLock)
            {
                foreach (CancellationTokenSource cancellationTokenSource in CancellationTokenSources.ToArray())
                {
                    cancellationTokenSource?.Cancel();
                }
            }
        }

        /// <summary>
        /// Returns null for an id that has no registration in the collection.
        /// </summary>
        public static Registration Get(string productId)
        {
            return ProductRegistrationCollection.TryGetValue(productId, out Registration registration) ? registration : null;
        }

        /// <summary>
        /// Compares module names case-insensitively by ordinal rules, and returns false when the
        /// product id is unknown.
        /// </summary>
        public static bool IsModuleRegistered(string productId, string moduleName)
        {
            return Get(productId)?.OnIsModuleRegistered(moduleName, StringComparer.OrdinalIgnoreCase) ?? false;
        }

        public static bool IsModuleRegistered(string productId, string moduleName, IEqualityComparer<string> comparer)
        {
            return Get(productId)?.OnIsModuleRegistered(moduleName, comparer) ?? false;
        }

        /// <summary>
        /// Returns false both for an unknown product id and for any state other than IsRegistered.
        /// </summary>
        public static bool IsRegistered(string productId)
        {
            return Get(productId)?.OnIsRegistered() ?? false;
        }

        /// <summary>
        /// Returns ProductNotFound for an unknown id, which tells a missing product apart from a
        /// known product with no registration (IsNotRegistered).
        /// </summary>
        public static RegistrationState State(string productId)
        {
            return Get(productId)?.State() ?? RegistrationState.ProductNotFound;
        }

        /// <summary>
        /// Evaluates a candidate registration against the product's current settings without
        /// storing it, which lets a caller check XML before passing it to Update.
        /// </summary>
        public static RegistrationState State(string productId, RegistrationXml registrationXml)
        {
            return Get(productId)?.State(registrationXml) ?? RegistrationState.ProductNotFound;
        }

        /// <summary>
        /// Changes only a registration already in the collection and never adds one. A null
        /// registrationXml becomes an empty one, so State then reports IsNotRegistered.
        /// </summary>
        public static Result<Registration> Update(string productId, string siteName, int platformUserCount, RegistrationXml registrationXml)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(productId))
                {
                    return Result<Registration>.Failed("Argument productId is null or empty", null);
                }

                if (!ProductRegistrationCollection.TryGetValue(productId, out Registration registration))
                {
                    return Result<Registration>.Failed($"Registration for product '{productId}' not found", null);
                }

                // These values feed both product matching and the request templates, so they must
                // be set before requesting a registration online, or creating the request throws.
                registration.ProductInformation.CustomerSiteName = siteName;
                registration.ProductInformation.PlatformUserCount = platformUserCount;

                registration.RegistrationXml = registrationXml ?? new RegistrationXml();

                return Result<Registration>.Succeeded(registration);
            }
            catch (Exception ex)
            {
                return Result<Registration>.Failed(ex, null);
            }
        }

        /// <summary>
        /// Cancels only this instance's request and does nothing when no request is running; a call
        /// made with a caller-supplied token cannot be reached here.
        /// </summary>
        public void CancelCurrentApiRequest()
        {
            _cancellationTokenSource?.Cancel();
        }

        public XDocument CreateCommentRequestXml(string comment)
        {
            // Uses the stored product values, so it throws when Update has not yet given the
            // registration a non-blank site name.
            return CreateCommentRequestXml(comment, ProductInformation.CustomerSiteName, ProductInformation.ProductId, ProductInformation.PlatformType, ProductInformation.PlatformVersion);
        }

        /// <summary>
        /// comment may be empty but not null; the other four arguments must contain non-whitespace
        /// text, or ArgumentException is thrown naming the argument.
        /// </summary>
        public XDocument CreateCommentRequestXml(string comment, string customerSiteName, string productId, string platformType, string platformVersion)
        {
            if (comment == null)
            {
                throw new ArgumentException("Argument is null or empty", nameof(comment));
            }

            if (string.IsNullOrWhiteSpace(productId))
            {
                throw new ArgumentException("Argument is null or empty", nameof(productId));
            }

            if (string.IsNullOrWhiteSpace(platformType))
            {
                throw new ArgumentException("Argument is null or empty", nameof(platformType));
            }

            if (string.IsNullOrWhiteSpace(platformVersion))
            {
                throw new ArgumentException("Argument is null or empty", nameof(platformVersion));
            }

            if (string.IsNullOrWhiteSpace(customerSiteName))
            {
                throw new ArgumentException("Argument is null or empty", nameof(customerSiteName));
            }

            // The template is parsed afresh on each call, so every returned document is
            // independent; each XPath must exist in the template, because XPathSelectElement
            // returns null for a missing element and setting Value on it would throw.
            var requestXml = XDocument.Parse(Resources.CommentTemplate);
            requestXml.XPathSelectElement("Alrovan/RegistrationKey/Customer/SiteName").Value = customerSiteName;
            requestXml.XPathSelectElement("Alrovan/RegistrationKey/Product/ID").Value = productId;
            requestXml.XPathSelectElement("Alrovan/RegistrationKey/Platform/Type").Value = platformType;
            requestXml.XPathSelectElement("Alrovan/RegistrationKey/Platform/Version").Value = platformVersion;
            requestXml.XPathSelectElement("Alrovan/InputComment").Value = comment;

            return requestXml;
        }

        /// <summary>
        /// Passes empty user fields, so the user section of the template is left as it is.
        /// </summary>
        public XDocument CreateRegistrationRequestXml(string inputComment)
        {
            return CreateRegistrationRequestXml(ProductInformation.CustomerSiteName, ProductInformation.ProductId, ProductInformation.PlatformType, ProductInformation.PlatformUserCount, ProductInformation.PlatformVersion, inputComment, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty);
        }

        public XDocument CreateRegistrationRequestXml(string inputComment, string userName, string userEmailAddress, string userPhoneNumber, string userJobTitle, string userVarName)
        {
            return CreateRegistrationRequestXml(ProductInformation.CustomerSiteName, ProductInformation.ProductId, ProductInformation.PlatformType, ProductInformation.PlatformUserCount, ProductInformation.PlatformVersion, inputComment, userName, userEmailAddress, userPhoneNumber, userJobTitle, userVarName);
        }

        /// <summary>
        /// Builds the registration request; the four identity arguments must contain non-whitespace
        /// text, while the user fields and comment are optional.
        /// </summary>
        public XDocument CreateRegistrationRequestXml(string customerSiteName, string productId, string platformType, int platformUserCount, string platformVersion, string inputComment, string userName, string userEmailAddress, string userPhoneNumber, string userJobTitle, string userVarName)
        {
            if (string.IsNullOrWhiteSpace(productId))
            {
                throw new ArgumentException("Argument is null or empty", nameof(productId));
            }

            if (string.IsNullOrWhiteSpace(platformType))
            {
                throw new ArgumentException("Argument is null or empty", nameof(platformType));
            }

            if (string.IsNullOrWhiteSpace(platformVersion))
            {
                throw new ArgumentException("Argument is null or empty", nameof(platformVersion));
            }

            if (string.IsNullOrWhiteSpace(customerSiteName))
            {
                throw new ArgumentException("Argument is null or empty", nameof(customerSiteName));
            }

            var requestXml = XDocument.Parse(Resources.RegistrationTemplate);
            requestXml.XPathSelectElement("Alrovan/RegistrationKey/Customer/SiteName").Value = customerSiteName ?? string.Empty;
            requestXml.XPathSelectElement("Alrovan/RegistrationKey/Product/ID").Value = productId ?? string.Empty;
            requestXml.XPathSelectElement("Alrovan/RegistrationKey/Platform/Type").Value = platformType ?? string.Empty;
            // The int count is written as plain decimal text, for example 25 becomes "25"; a new
            // registration from Add sends 0 until Update changes it.
            requestXml.XPathSelectElement("Alrovan/RegistrationKey/Platform/UserCount").Value = platformUserCount.ToString();
            requestXml.XPathSelectElement("Alrovan/RegistrationKey/Platform/Version").Value = platformVersion ?? string.Empty;
            // The user section is written only when a name is given; for example, a blank name
            // with an email address drops the email address too. When a name is given, every null
            // user field is written as an empty string.
            if (!string.IsNullOrWhiteSpace(userName))
            {
                requestXml.XPathSelectElement("Alrovan/User/Name").Value = userName;
                requestXml.XPathSelectElement("Alrovan/User/EmailAddress").Value = userEmailAddress ?? string.Empty;
                requestXml.XPathSelectElement("Alrovan/User/PhoneNumber").Value = userPhoneNumber ?? string.Empty;
                requestXml.XPathSelectElement("Alrovan/User/JobTitle").Value = userJobTitle ?? string.Empty;
                requestXml.XPathSelectElement("Alrovan/User/VARName").Value = userVarName ?? string.Empty;
            }

            // A blank comment leaves the template's InputComment element untouched.
            if (!string.IsNullOrWhiteSpace(inputComment))
            {
                requestXml.XPathSelectElement("Alrovan/InputComment").Value = inputComment;
            }

            return requestXml;
        }

        /// <summary>
        /// Unlike the registration request, the subscription request carries no user count and no
        /// user details.
        /// </summary>
        public XDocument CreateSubscriptionRequestXml()
        {
            return CreateSubscriptionRequestXml(ProductInformation.CustomerSiteName, ProductInformation.ProductId, ProductInformation.PlatformType, ProductInformation.PlatformVersion);
        }

        public XDocument CreateSubscriptionRequestXml(string customerSiteName, string productId, string platformType, string platformVersion)
        {
            if (string.IsNullOrWhiteSpace(productId))
            {
                throw new ArgumentException("Argument is null or empty", nameof(productId));
            }

            if (string.IsNullOrWhiteSpace(platformType))
            {
                throw new ArgumentException("Argument is null or empty", nameof(platformType));
            }

            if (string.IsNullOrWhiteSpace(platformVersion))
            {
                throw new ArgumentException("Argument is null or empty", nameof(platformVersion));
            }

            if (string.IsNullOrWhiteSpace(customerSiteName))
            {
                throw new ArgumentException("Argument is null or empty", nameof(customerSiteName));
            }

            var requestXml = XDocument.Parse(Resources.SubscriptionTemplate);
            requestXml.XPathSelectElement("Alrovan/RegistrationKey/Customer/SiteName").Value = customerSiteName;
            requestXml.XPathSelectElement("Alrovan/RegistrationKey/Product/ID").Value = productId;
            requestXml.XPathSelectElement("Alrovan/RegistrationKey/Platform/Type").Value = platformType;
            requestXml.XPathSelectElement("Alrovan/RegistrationKey/Platform/Version").Value = platformVersion;

            return requestXml;
        }

        /// <summary>
        /// Completion is reported only through GetRegistrationOnlineCompleted, never by exception.
        /// A failure while building the request is reported with a null request text; after that
        /// point the event always carries the formatted request text.
        /// </summary>
        public async void GetRegistrationOnlineAsync(string inputComment, object userState)
        {
            XDocument requestXml;
            try
            {
                // Throws synchronously when the stored product values are incomplete, for example
                // a registration from Add that has no site name yet.
                requestXml = CreateRegistrationRequestXml(inputComment);
            }
            catch (Exception ex)
            {
                OnGetRegistrationOnlineCompleted(null, null, ex, false, userState);
                return;
            }

            try
            {
                // The request text in the event args is indented for reading, while the version
                // sent to the service is serialized without formatting.
                OnGetRegistrationOnlineCompleted(await GetRegistrationOnlineTaskAsync(requestXml), requestXml.ToString(SaveOptions.None), null, false, userState);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is reported with no error and cancelled set to true.
                OnGetRegistrationOnlineCompleted(null, requestXml.ToString(SaveOptions.None), null, true, userState);
            }
            catch (Exception ex)
            {
                // Covers the InvalidOperationException thrown when this instance already has a
                // request running, and the exception raised for an unsuccessful status code.
                OnGetRegistrationOnlineCompleted(null, requestXml.ToString(SaveOptions.None), ex, false, userState);
            }
        }

        /// <summary>
        /// Same flow as the two-argument overload, but the request also carries the user details,
        /// which are written only when userName is not blank.
        /// </summary>
        public async void GetRegistrationOnlineAsync(string inputComment, object userState, string userName, string userEmailAddress, string userPhoneNumber, string userJobTitle, string userVarName)
        {
            XDocument requestXml;
            try
            {
                requestXml = CreateRegistrationRequestXml(inputComment, userName, userEmailAddress, userPhoneNumber, userJobTitle, userVarName);
            }
            catch (Exception ex)
            {
                OnGetRegistrationOnlineCompleted(null, null, ex, false, userState);
                return;
            }

            try
            {
                OnGetRegistrationOnlineCompleted(await GetRegistrationOnlineTaskAsync(requestXml), requestXml.ToString(SaveOptions.None), null, false, userState);
            }
            catch (OperationCanceledException)
            {
                OnGetRegistrationOnlineCompleted(null, requestXml.ToString(SaveOptions.None), null, true, userState);
            }
            catch (Exception ex)
            {
                OnGetRegistrationOnlineCompleted(null, requestXml.ToString(SaveOptions.None), ex, false, userState);
            }
        }

        /// <summary>
        /// The steps run in order: refuse if a request is running, create a source, publish it in
        /// the shared list, await the send, then in finally remove it under the lock, dispose it
        /// and clear the field. The same field guards the subscription and comment requests, so
        /// only one of the three can run at a time on an instance.
        /// </summary>
        public async Task<RegistrationXml> GetRegistrationOnlineTaskAsync(XDocument requestXml)
        {
            if (_cancellationTokenSource != null)
            {
                throw new InvalidOperationException("There is an api request already in progress");
            }

            _cancellationTokenSource = new CancellationTokenSource();
            lock (CancellationTokenSourcesLock)
            {
                CancellationTokenSources.Add(_cancellationTokenSource);
            }

            try
            {
                return await GetRegistrationOnlineTaskAsync(requestXml, _cancellationTokenSource.Token);
            }
            finally
            {
                lock (CancellationTokenSourcesLock)
                {
                    CancellationTokenSources.Remove(_cancellationTokenSource);
                }

                // Disposed only after removal from the shared list, so CancelAllApiRequests never
                // sees a disposed source; clearing the field lets the next request start.
                _cancellationTokenSource.Dispose();
                _cancellationTokenSource = null;
            }
        }

        /// <summary>
        /// Posts the compact request XML and asks for XML back. This overload skips the
        /// single-request guard and the shared list, so only the caller's token can cancel it. The
        /// body is read before the status check so that an error response's content can travel with
        /// the exception.
        /// </summary>
        public async Task<RegistrationXml> GetRegistrationOnlineTaskAsync(XDocument requestXml, CancellationToken token)
        {
            var requestMessage = new HttpRequestMessage
            {
                Method = HttpMethod.Post,
                RequestUri = RegistrationApiUri,
                Content = new StringContent(requestXml.ToString(SaveOptions.DisableFormatting), Encoding.UTF8, @"application/xml"),
                Headers =
                {
                    Accept = { new MediaTypeWithQualityHeaderValue(@"application/xml") }
                }
            };

            HttpResponseMessage responseMessage = await WebApiClient.SendAsync(requestMessage, token);
            string responseContent = await responseMessage.Content.ReadAsStringAsync();

            if (responseMessage.IsSuccessStatusCode)
            {
                return new RegistrationXml(responseContent);
            }

            // The :d format writes the numeric status, so a 500 response gives a message ending in
            // "Status Code: 500", with the body and the code also passed to the exception.
            throw new WebApiRequestNotSuccessfulException($"Error retrieving registration - Status Code: {responseMessage.StatusCode:d}", responseContent, (int)responseMessage.StatusCode);
        }

        /// <summary>
        /// Same pattern as GetRegistrationOnlineAsync: errors, cancellation and results all arrive
        /// through GetSubscriptionCompleted.
        /// </summary>
        public async void GetSubscriptionAsync(object userState)
        {
            XDocument requestXml;
            try
            {
                requestXml = CreateSubscriptionRequestXml();
            }
            catch (Exception ex)
            {
                OnGetSubscriptionCompleted(null, null, ex, false, userState);
                return;
            }

            try
            {
                OnGetSubscriptionCompleted(await GetSubscriptionTaskAsync(requestXml), requestXml.ToString(SaveOptions.None), null, false, userState);
            }
            catch (OperationCanceledException)
            {
                OnGetSubscriptionCompleted(null, requestXml.ToString(SaveOptions.None), null, true, userState);
            }
            catch (Exception ex)
            {
                OnGetSubscriptionCompleted(null, requestXml.ToString(SaveOptions.None), ex, false, userState);
            }
        }

        /// <summary>
        /// Shares _cancellationTokenSource with the registration and comment requests, so it throws
        /// while any of them is running on this instance.
        /// </summary>
        public async Task<SubscriptionXml> GetSubscriptionTaskAsync(XDocument requestXml)
        {
            if (_cancellationTokenSource != null)
            {
                throw new InvalidOperationException("There is an api request already in progress");
            }

            _cancellationTokenSource = new CancellationTokenSource();
            lock (CancellationTokenSourcesLock)
            {
                CancellationTokenSources.Add(_cancellationTokenSource);
            }

            try
            {
                return await GetSubscriptionTaskAsync(requestXml, _cancellationTokenSource.Token);
            }
            finally
            {
                lock (CancellationTokenSourcesLock)
                {
                    CancellationTokenSources.Remove(_cancellationTokenSource);
                }

                _cancellationTokenSource.Dispose();
                _cancellationTokenSource = null;
            }
        }

        /// <summary>
        /// Same flow as the registration call, but posts to SubscriptionApiUri and parses the body
        /// as SubscriptionXml.
        /// </summary>
        public async Task<SubscriptionXml> GetSubscriptionTaskAsync(XDocument requestXml, CancellationToken token)
        {
            var requestMessage = new HttpRequestMessage
            {
                Method = HttpMethod.Post,
                RequestUri = SubscriptionApiUri,
                Content = new StringContent(requestXml.ToString(SaveOptions.DisableFormatting), Encoding.UTF8, @"application/xml"),
                Headers =
                {
                    Accept = { new MediaTypeWithQualityHeaderValue(@"application/xml") }
                }
            };

            HttpResponseMessage responseMessage = await WebApiClient.SendAsync(requestMessage, token);
            string responseContent = await responseMessage.Content.ReadAsStringAsync();

            if (responseMessage.IsSuccessStatusCode)
            {
                return new SubscriptionXml(responseContent);
            }

            throw new WebApiRequestNotSuccessfulException($"Error retrieving subscription - Status Code: {responseMessage.StatusCode:d}", responseContent, (int)responseMessage.StatusCode);
        }

        /// <summary>
        /// Checks the stored registration XML.
        /// </summary>
        public bool IsExpired()
        {
            return IsExpired(RegistrationXml);
        }
        
        /// <summary>
        /// Expects a non-null argument; State calls this only after its null and empty checks. The
        /// date floor is checked first, so a server date before MinServerDate marks even a
        /// registration with no expiration date as expired; otherwise a missing expiration date
        /// never expires.
        /// </summary>
        public bool IsExpired(RegistrationXml registrationXml)
        {
            if (ServerDate < MinServerDate)
            {
                return true;
            }

            if (registrationXml.LicenseExpirationDate == null)
            {
                return false;
            }

            // The time of day is dropped, so a license expiring on day D is still valid on D and
            // expired from D plus one day.
            return registrationXml.LicenseExpirationDate.Value.Date < ServerDate;
        }

        /// <summary>
        /// Defaults to a case-insensitive ordinal comparison of module names.
        /// </summary>
        public bool IsModuleRegistered(string moduleName)
        {
            return OnIsModuleRegistered(moduleName, StringComparer.OrdinalIgnoreCase);
        }

        public bool IsModuleRegistered(string moduleName, IEqualityComparer<string> comparer)
        {
            return OnIsModuleRegistered(moduleName, comparer);
        }

        /// <summary>
        /// Routes through the virtual OnIsRegistered so that a derived type can change the rule.
        /// </summary>
        public bool IsRegistered()
        {
            return OnIsRegistered();
        }

        /// <summary>
        /// Determines if the registration xml is valid and matches the current product settings.
        /// </summary>
        /// <param name="registrationXml">Registration xml returned from a call to <see cref="RegistrationXml.ToString(SaveOptions)"/> using <see cref="SaveOptions.OmitDuplicateNamespaces"/> or <see cref="SaveOptions.DisableFormatting"/></param>
        public bool RegistrationXmlMatchesProduct(RegistrationXml registrationXml)
        {
            // All four stored product values must be non-blank, and each field in the XML must be
            // present and equal to them with case-sensitive string equality. The user count is
            // compared only when enforcement is on: an XML count of 10 against a product count of
            // 12 fails when enforced and passes otherwise.
            return registrationXml != null &&
                   !string.IsNullOrWhiteSpace(ProductInformation.CustomerSiteName) &&
                   !string.IsNullOrWhiteSpace(ProductInformation.PlatformType) &&
                   !string.IsNullOrWhiteSpace(ProductInformation.PlatformVersion) &&
                   !string.IsNullOrWhiteSpace(ProductInformation.ProductId) &&

                   registrationXml.CustomerSiteName != null &&
                   registrationXml.CustomerSiteName == ProductInformation.CustomerSiteName &&
                   registrationXml.PlatformType != null &&
                   registrationXml.PlatformType == ProductInformation.PlatformType &&
                   registrationXml.PlatformVersion != null &&
                   registrationXml.PlatformVersion == ProductInformation.PlatformVersion &&
                   registrationXml.ProductId != null &&
                   registrationXml.ProductId == ProductInformation.ProductId &&
                   (!ProductInformation.EnforcePlatformUserCount || (registrationXml.PlatformUserCount != null && registrationXml.PlatformUserCount == ProductInformation.PlatformUserCount));
        }

        /// <summary>
        /// Same pattern as the other async void methods, reporting through SaveCommentCompleted; a
        /// null comment or a missing site name is reported as an error.
        /// </summary>
        public async void SaveCommentAsync(string comment, object userState)
        {
            XDocument requestXml;
            try
            {
                requestXml = CreateCommentRequestXml(comment);
            }
            catch (Exception ex)
            {
                OnSaveCommentCompleted(null, null, ex, false, userState);
                return;
            }

            try
            {
                OnSaveCommentCompleted(await SaveCommentTaskAsync(requestXml), requestXml.ToString(SaveOptions.None), null, false, userState);
            }
            catch (OperationCanceledException)
            {
                OnSaveCommentCompleted(null, requestXml.ToString(SaveOptions.None), null, true, userState);
            }
            catch (Exception ex)
            {
                OnSaveCommentCompleted(null, requestXml.ToString(SaveOptions.None), ex, false, userState);
            }
        }

        /// <summary>
        /// Shares the single-request guard and cleanup order with the registration and subscription
        /// calls.
        /// </summary>
        public async Task<CommentXml> SaveCommentTaskAsync(XDocument requestXml)
        {
            if (_cancellationTokenSource != null)
            {
                throw new InvalidOperationException("There is an api request already in progress");
            }

            _cancellationTokenSource = new CancellationTokenSource();
            lock (CancellationTokenSourcesLock)
            {
                CancellationTokenSources.Add(_cancellationTokenSource);
            }

            try
            {
                return await SaveCommentTaskAsync(requestXml, _cancellationTokenSource.Token);
            }
            finally
            {
                lock (CancellationTokenSourcesLock)
                {
                    CancellationTokenSources.Remove(_cancellationTokenSource);
                }

                _cancellationTokenSource.Dispose();
                _cancellationTokenSource = null;
            }
        }

        /// <summary>
        /// Posts to CommentApiUri and parses a successful response body as CommentXml.
        /// </summary>
        public async Task<CommentXml> SaveCommentTaskAsync(XDocument requestXml, CancellationToken token)
        {
            var requestMessage = new HttpRequestMessage
            {
                Method = HttpMethod.Post,
                RequestUri = CommentApiUri,
                Content = new StringContent(requestXml.ToString(SaveOptions.DisableFormatting), Encoding.UTF8, @"application/xml"),
                Headers =
                {
                    Accept = { new MediaTypeWithQualityHeaderValue(@"application/xml") }
                }
            };

            HttpResponseMessage responseMessage = await WebApiClient.SendAsync(requestMessage, token);
            string responseContent = await responseMessage.Content.ReadAsStringAsync();

            if (responseMessage.IsSuccessStatusCode)
            {
                return new CommentXml(responseContent);
            }

            throw new WebApiRequestNotSuccessfulException($"Error saving comment - Status Code: {responseMessage.StatusCode:d}", responseContent, (int)responseMessage.StatusCode);
        }

        public RegistrationState State()
        {
            return State(RegistrationXml);
        }

        /// <summary>
        /// Returns the first failing check in a fixed order: empty, invalid, bad signature, product
        /// mismatch, expired. For example, a properly signed registration for another product gives
        /// RegistrationDoesNotMatchProduct even when it has also expired.
        /// </summary>
        public RegistrationState State(RegistrationXml registrationXml)
        {
            if (registrationXml == null || registrationXml.IsEmpty)
            {
                return RegistrationState.IsNotRegistered;
            }

            if (!registrationXml.IsValid)
            {
                return RegistrationState.RegistrationIsNotValid;
            }

            if (!registrationXml.SignatureIsValid)
            {
                return RegistrationState.SignatureIsNotValid;
            }

            if (!RegistrationXmlMatchesProduct(registrationXml))
            {
                return RegistrationState.RegistrationDoesNotMatchProduct;
            }

            return IsExpired(registrationXml) ? RegistrationState.RegistrationHasExpired : RegistrationState.IsRegistered;
        }

        #endregion Public Methods

        #region Non-Public Mehtods

        /// <summary>
        /// Checks only the stored registration, and only when its state is IsRegistered; a null
        /// module list gives false rather than throwing.
        /// </summary>
        protected virtual bool OnIsModuleRegistered(string moduleName, IEqualityComparer<string> comparer)
        {
            if (State() == RegistrationState.IsRegistered)
            {
                return RegistrationXml.ProductModules?.Contains(moduleName, comparer) ?? false;
            }

            return false;
        }

        /// <summary>
        /// Virtual hook behind both IsRegistered methods; the default accepts only the IsRegistered
        /// state.
        /// </summary>
        protected virtual bool OnIsRegistered()
        {
            return State() == RegistrationState.IsRegistered;
        }

        /// <summary>
        /// Runs for every exception thrown in the app domain, including the ones the file calls
        /// below may throw, which is why the guard flag is checked first. It writes only when the
        /// log file already exists in the Data folder beside the assembly and never creates it; any
        /// error while logging is swallowed, and the flag is cleared in finally.
        /// </summary>
        private static void FirstChanceException(object sender, FirstChanceExceptionEventArgs e)
        {
            // ReSharper disable once RedundantLogicalConditionalExpressionOperand
            if (_insideFirstChanceExceptionHandler)
            {
                return;
            }

            _insideFirstChanceExceptionHandler = true;
            try
            {
                var productLogFilePath = Path.Combine(Path.GetDirectoryName(typeof(Registration).Assembly.Location), @"Data\AlrovanRegistrationExceptions.log");
                if (File.Exists(productLogFilePath))
                {
                    // Local time with seven fractional-second digits, used on both the opening and
                    // closing banner so that one entry's two ends can be matched.
                    var timestamp = DateTime.Now.ToString(@"yyyy-MM-dd HH:mm:ss.fffffff");

                    var sb = new StringBuilder();
                    sb.AppendLine(@"***********************************************");
                    sb.AppendLine(@"****** BEGIN " + timestamp + " ******");
                    sb.AppendLine(@"***********************************************");
                    sb.AppendLine(e.Exception.ToString());
                    sb.AppendLine(@"***********************************************");
                    sb.AppendLine(@"******* END " + timestamp + " *******");
                    sb.AppendLine(@"***********************************************");
                    sb.AppendLine();
                    sb.AppendLine();

                    // Appends, so entries build up across runs until the file is removed.
                    File.AppendAllText(productLogFilePath, sb.ToString());
                }
            }
            catch
            {
                // ignored
            }
            finally
            {
                _insideFirstChanceExceptionHandler = false;
            }
        }

        /// <summary>
        /// Raises the event on the thread that reached this point; with no subscribers the result
        /// is dropped.
        /// </summary>
        private void OnGetRegistrationOnlineCompleted(RegistrationXml registrationXml, string requestXml, Exception error, bool cancelled, object userState)
        {
            GetRegistrationOnlineCompleted?.Invoke(this, new GetRegistrationOnlineCompletedEventArgs(registrationXml, requestXml, error, cancelled, userState));
        }

        private void OnGetSubscriptionCompleted(SubscriptionXml subscriptionXml, string requestXml, Exception error, bool cancelled, object userState)
        {
            GetSubscriptionCompleted?.Invoke(this, new GetSubscriptionCompletedEventArgs(subscriptionXml, requestXml, error, cancelled, userState));
        }

        private void OnSaveCommentCompleted(CommentXml commentXml, string requestXml, Exception error, bool cancelled, object userState)
        {
            SaveCommentCompleted?.Invoke(this, new SaveCommentCompletedEventArgs(commentXml, requestXml, error, cancelled, userState));
        }
        #endregion Non-Public Mehtods
    }
}
