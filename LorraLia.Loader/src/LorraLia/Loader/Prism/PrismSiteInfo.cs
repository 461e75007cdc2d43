namespace LorraLia.Loader.Prism
{
	/// <summary>
	/// Holds four strings describing a site: a description, a main URI, and registration and
	/// profile URIs. Each property reads and writes its own field with no checks, so null or empty
	/// values are kept.
	/// </summary>
	public sealed record PrismSiteInfo
	{

		private string description;

		private string uri;

		private string registrationUri;

		private string profileUri;

		public string Description {  get => description; set => description = value; }

        public string Uri {  get => uri; set => uri = value; }
        
        public string RegistrationUri
        {
            get
            {
                return registrationUri;
            }
            set
            {
                registrationUri = value;
            }
        }

        public string ProfileUri {  get => profileUri; set => profileUri = value; }
    }
}
