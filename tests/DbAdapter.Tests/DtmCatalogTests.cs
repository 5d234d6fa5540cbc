/*
 * Checks the save, load and clear paths of the DTM catalog record. The document and icon tests
 * also check that writing throws DataRecordNotLockedException until TestHost.Lock is called, while
 * the bitmap test saves without taking a lock. Every read-back goes through NewCatalog, which
 * builds a fresh adapter on the test's folder each time.
 */
namespace SydaRio.FdtContainer.DbAdapter.Tests
{
    using System;
    using System.Collections.ObjectModel;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using OEMFDTContainer.Runtime;
    using OEMFDTContainer.Runtime.Callbacks;
    using SydaRio.FdtContainer.DbAdapter.Exceptions;
    using Xunit;

    /// <summary>
    /// The DTM catalog record (document, icons and bitmaps), read back by a new adapter on the same
    /// catalog location.
    /// </summary>
    public class DtmCatalogTests
    {
        private readonly UserInformation _user = new UserInformation("alice");
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own folder and sees
        /// no catalog data from the others.
        /// </summary>
        private readonly string _folder = TestHost.NewFolder();

        private IDTMCatalogRecord2 NewCatalog()
        {
            return TestHost.NewAdapter(_folder).GetDtmCatalogRecord();
        }

        /// <summary>
        /// Only pixel (0,0) is set and the height is always 4. The tests tell images apart by width
        /// and that pixel's ARGB, for example 12 and blue for the second bitmap.
        /// </summary>
        private static Bitmap NewBitmap(int width, Color color)
        {
            var bitmap = new Bitmap(width, 4);
            bitmap.SetPixel(0, 0, color);
            return bitmap;
        }

        [Fact]
        public void TheCatalogDocumentIsSavedUnderTheLockAndLoadedBack()
        {
            var catalog = this.NewCatalog();
            // A catalog that was never saved loads as an empty string, and its read stream is
            // null.
            Assert.Equal(string.Empty, catalog.Load());
            Assert.Null(((IDtmCatalogRecordStream)catalog).OpenReadStream());
            Assert.Throws<DataRecordNotLockedException>(() => catalog.Save("<catalog/>"));
            Assert.Throws<DataRecordNotLockedException>(() => ((IDtmCatalogRecordStream)catalog).OpenWriteStream());

            TestHost.Lock(catalog, _user);
            catalog.Save("<catalog/>");
            var stream = (IDtmCatalogRecordStream)this.NewCatalog();
            using (var reader = new StreamReader(stream.OpenReadStream()))
            {
                Assert.Equal("<catalog/>", reader.ReadToEnd());
            }

            // The using block must end before the check below, because disposing the StreamWriter
            // flushes and closes the stream. After that, a new adapter loads "<streamed/>" in
            // place of "<catalog/>".
            using (var writer = new StreamWriter(((IDtmCatalogRecordStream)catalog).OpenWriteStream()))
            {
                writer.Write("<streamed/>");
            }

            Assert.Equal("<streamed/>", this.NewCatalog().Load());
        }

        [Fact]
        public void IconsAreSavedByDeviceTypeLoadedBackAndCleared()
        {
            var deviceA = Guid.NewGuid();
            var deviceB = Guid.NewGuid();
            var icons = new[]
            {
                new DTMCatalogIcon(deviceA, "small", Icon.FromHandle(NewBitmap(16, Color.Red).GetHicon())),
                new DTMCatalogIcon(deviceA, "large", Icon.FromHandle(NewBitmap(32, Color.Blue).GetHicon())),
                new DTMCatalogIcon(deviceB, "small", Icon.FromHandle(NewBitmap(16, Color.Green).GetHicon())),
            };
            var catalog = this.NewCatalog();
            Assert.Throws<DataRecordNotLockedException>(() => catalog.SaveIcons(Array.AsReadOnly(icons)));

            TestHost.Lock(catalog, _user);
            catalog.SaveIcons(Array.AsReadOnly(icons));

            var loaded = this.NewCatalog().LoadIcons();
            // The icons are compared as sorted "type id width" strings, so the order LoadIcons
            // returns doesn't matter. The id "small" is used under both device types, so only type
            // and id together tell icons apart.
            Assert.Equal(
                icons.Select(i => i.TypeInfoId + " " + i.Id + " " + i.Icon.Width).OrderBy(s => s),
                loaded.Select(i => i.TypeInfoId + " " + i.Id + " " + i.Icon.Width).OrderBy(s => s));
            // The large icon's pixel (0,0) must still be blue, which shows the image itself is
            // kept and not only its size.
            Assert.Equal(Color.Blue.ToArgb(), loaded.Single(i => i.Id == "large").Icon.ToBitmap().GetPixel(0, 0).ToArgb());

            // The icons are cleared through the first catalog, which still holds the lock taken
            // above.
            catalog.ClearAllIcons();
            Assert.Empty(this.NewCatalog().LoadIcons());
        }

        [Fact]
        public void BitmapsAreSavedWithTheirIdsListedLoadedBackAndCleared()
        {
            var first = new FdtImageId("first");
            var second = new FdtImageId("second");
            var catalog = (IDtmCatalogRecord3)this.NewCatalog();
            catalog.SaveBitmaps(new ReadOnlyCollection<DtmCatalogBitmap>(new[]
            {
                new DtmCatalogBitmap(first, NewBitmap(8, Color.Red)),
                new DtmCatalogBitmap(second, NewBitmap(12, Color.Blue)),
            }));

            var loaded = (IDtmCatalogRecord3)this.NewCatalog();
            // Assert.Equal compares the sequences in order, so the ids must come back as first,
            // then second.
            Assert.Equal(new[] { first, second }, loaded.LoadBitmapInfo());
            var bitmap = loaded.LoadBitmap(second);
            Assert.Equal(12, bitmap.Width);
            Assert.Equal(Color.Blue.ToArgb(), bitmap.GetPixel(0, 0).ToArgb());
            // An id that was never saved throws InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => loaded.LoadBitmap(new FdtImageId("unknown")));

            catalog.ClearAllBitmaps();
            Assert.Empty(((IDtmCatalogRecord3)this.NewCatalog()).LoadBitmapInfo());
        }
    }
}
