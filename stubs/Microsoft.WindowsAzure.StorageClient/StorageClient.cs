// Stand-in for the old Azure StorageClient API (Microsoft.WindowsAzure.StorageClient), which
// NuGet doesn't serve: only the members that domain.client calls, handed on to the served
// WindowsAzure.Storage 9.3.3 (Azurite on this machine, through UseDevelopmentStorage=true).
using System;
using System.IO;
using Storage = Microsoft.WindowsAzure.Storage;

namespace Microsoft.WindowsAzure
{
    public class CloudStorageAccount
    {
        private readonly Storage.CloudStorageAccount account;

        private CloudStorageAccount(Storage.CloudStorageAccount account)
        {
            this.account = account;
        }

        public static CloudStorageAccount Parse(string connectionString)
        {
            return new CloudStorageAccount(Storage.CloudStorageAccount.Parse(connectionString));
        }

        public StorageClient.CloudBlobClient CreateCloudBlobClient()
        {
            return new StorageClient.CloudBlobClient(account.CreateCloudBlobClient());
        }
    }
}

namespace Microsoft.WindowsAzure.StorageClient
{
    public class CloudBlobClient
    {
        internal readonly Storage.Blob.CloudBlobClient client;

        internal CloudBlobClient(Storage.Blob.CloudBlobClient client)
        {
            this.client = client;
        }
    }

    public class CloudBlob
    {
        private readonly Storage.Blob.CloudBlob blob;

        /// <summary>address: the blob's absolute URI, or "container/blob" under the client's account</summary>
        public CloudBlob(string address, CloudBlobClient serviceClient)
        {
            var uri = Uri.IsWellFormedUriString(address, UriKind.Absolute)
                ? new Uri(address)
                : new Uri(serviceClient.client.BaseUri.AbsoluteUri.TrimEnd('/') + "/" + address.TrimStart('/'));
            blob = new Storage.Blob.CloudBlob(uri, serviceClient.client.Credentials);
        }

        public void DownloadToStream(Stream target)
        {
            blob.DownloadToStream(target);
        }
    }
}
