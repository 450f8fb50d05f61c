using System.IO;
using System.Reflection;

namespace UserManagement
{
    public static class ResourceFunctions
    {
        /// <summary>
        /// Loads the embedded resource into memory as a string
        /// </summary>
        /// <param name="resourceName">The name of the resource</param>
        /// <returns>The contents of the embedded file in a string</returns>
        public static string LoadResourceAsString(string resourceName)
        {
            string FileContents = string.Empty;
            // Retrieve the calling assembly so we don't assume this method belongs to the assembly
            //   containing the embedded file
            Assembly CallingAssembly = Assembly.GetCallingAssembly();

            // Loop through the list of resources in the calling assembly to see if we can
            //   find this resource
            string[] Resources = Assembly.GetCallingAssembly().GetManifestResourceNames();
            foreach (string resource in Resources)
            {
                if (resource.EndsWith(resourceName, System.StringComparison.OrdinalIgnoreCase))
                {
                    // If we found something we grab an input stream to the resource
                    using (Stream ResourceStream = CallingAssembly.GetManifestResourceStream(resource))
                    {
                        if (ResourceStream == null)
                        {
                            throw new System.InvalidOperationException("Resource not found: " + resourceName);
                        }
                        FileContents = new StreamReader(ResourceStream).ReadToEnd();
                    }
                    break;
                }
            }

            // If we didn't find it then throw an exception
            if (string.IsNullOrWhiteSpace(FileContents))
            {
                throw new System.InvalidOperationException("Resource was empty: " + resourceName);
            }

            // Return the resource as a string
            return FileContents;
        }

        /// <summary>
        /// Loads the embedded resource into memory as an array of bytes
        /// </summary>
        /// <param name="resourceName">The name of the resource</param>
        /// <returns>The contents of the embedded file in a byte array</returns>
        public static byte[] LoadResourceAsByteArray(string resourceName)
        {
            // This time we'll grab the resource as a stream from the calling assembly
            using (Stream resourceStream = Assembly.GetCallingAssembly().GetManifestResourceStream(resourceName))
            {
                if (resourceStream == null)
                {
                    throw new System.InvalidOperationException("Resource not found: " + resourceName);
                }
                // Then write the stream out to the buffer
                using (MemoryStream memStream = new MemoryStream())
                {
                    byte[] buffer = new byte[512];
                    int bytesRead = 0;
                    while ((bytesRead = resourceStream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        memStream.Write(buffer, 0, bytesRead);
                    }

                    // Turn it into an array and send it back.
                    return memStream.ToArray();
                }
            }
        }
    }
}
