/*
 * Checks that ColorAllocator hands out palette colours in order, gives back a released colour
 * before moving on, and starts over after ResetUsed. When the palette runs out, it raises
 * ColorRequested so a handler can supply a colour.
 */
using System.Drawing;
using Xunit;

namespace Core.Tests.Utilities
{
    public class ColorAllocatorTests
    {
        [Fact]
        public void PaletteColoursAreHandedOutInOrderAndReleasedOnesComeBack()
        {
            var allocator = new ColorAllocator();
            Assert.Equal(Color.Red, allocator.NextColor());
            Assert.Equal(Color.Blue, allocator.NextColor());
            Assert.Equal(Color.Lime, allocator.NextColor());
            // Releasing Blue frees its slot, so the next request returns Blue before moving on to
            // Magenta.
            allocator.Release(Color.Blue);
            Assert.Equal(Color.Blue, allocator.NextColor());
            Assert.Equal(Color.Magenta, allocator.NextColor());
            allocator.ResetUsed();
            Assert.Equal(Color.Red, allocator.NextColor());
        }

        [Fact]
        public void AnExhaustedPaletteAsksTheHandlerAndACustomPaletteIsNoticed()
        {
            var allocator = new ColorAllocator();
            Assert.False(allocator.HasCustomPalette());
            // Assigning Colors replaces the default palette, and HasCustomPalette then reports it.
            allocator.Colors = new System.Collections.Generic.List<Color> { Color.Black };
            Assert.True(allocator.HasCustomPalette());

            Color offered = Color.Empty;
            // The handler receives a proposed colour by reference and may replace it; the
            // assertion below shows the proposal is opaque (alpha 255).
            allocator.ColorRequested += (object sender, ref Color color) => { offered = color; color = Color.White; };
            Assert.Equal(Color.Black, allocator.NextColor());
            // Black is already taken, so the one-colour palette is exhausted and the handler's
            // White is returned.
            Assert.Equal(Color.White, allocator.NextColor());
            Assert.Equal(255, offered.A);
            // The handler's colour is held like a palette colour until released.
            allocator.Release(Color.Black);
            Assert.Equal(Color.Black, allocator.NextColor());
        }
    }
}
