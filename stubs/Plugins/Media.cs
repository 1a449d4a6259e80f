// Stand-in for Plugin.Media (not served here): the camera takes the phone's current picture (PhoneState.CameraPicture)
// and stores a copy in the app's storage, as the camera app would.
using System;
using System.IO;
using System.Threading.Tasks;
using Plugin.Media.Abstractions;
using Plugins;

namespace Plugin.Media.Abstractions
{
    public enum PhotoSize { Medium }

    public class StoreCameraMediaOptions
    {
        public string Directory { get; set; }
        public PhotoSize PhotoSize { get; set; }
        public int CompressionQuality { get; set; } = 100;
    }

    public class MediaFile
    {
        internal MediaFile(string path) { Path = path; }

        public string Path { get; }
    }
}

namespace Plugin.Media
{
    public static class CrossMedia
    {
        public static MediaImplementation Current { get; } = new MediaImplementation();
    }

    public class MediaImplementation
    {
        public Task<bool> Initialize() => Task.FromResult(true);

        public bool IsCameraAvailable => true;
        public bool IsTakePhotoSupported => true;

        // null when there is no picture to take (the user backed out of the camera).
        public Task<MediaFile> TakePhotoAsync(StoreCameraMediaOptions options)
        {
            string src = PhoneState.CameraPicture;
            if (src == null || !File.Exists(src))
                return Task.FromResult<MediaFile>(null);
            string dir = Path.Combine(PhoneState.DataDir, options?.Directory ?? "");
            Directory.CreateDirectory(dir);
            string name = "IMG_" + DateTime.Now.ToString("yyyyMMdd_HHmmss"), ext = Path.GetExtension(src), dest = Path.Combine(dir, name + ext);
            for (int i = 1; File.Exists(dest); i++)
                dest = Path.Combine(dir, name + "_" + i + ext);
            File.Copy(src, dest);
            return Task.FromResult(new MediaFile(dest));
        }
    }
}
