using MiveNia;

namespace Service.Domain
{
    internal class ServiceRegistrationConfiguration
    {
        /// <summary>
        /// Name is fixed at construction; RegistrationInformation is assigned separately
        /// afterwards.
        /// </summary>
        public ServiceRegistrationConfiguration(string name)
        {
            Name = name;
        }

        /// <summary>
        /// Gets the service name.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Service registration information.
        /// </summary>
        public ServiceRegistrationInformation RegistrationInformation { get; set; }

        /// <summary>
        /// Provide a stringified rendering of the instance for debugging.
        /// </summary>
        ///
        /// <returns>
        /// A string that stringifies the <see cref="ServiceRegistrationConfiguration"/> instance.
        /// </returns>
        public override string ToString()
        {
            // RegistrationInformation must be set before this is called, or a
            // NullReferenceException is thrown. Output example: "orders - <registration text>".
            return string.Format("{0} - {1}", this.Name, this.RegistrationInformation.ToString());
        }
    }
}
