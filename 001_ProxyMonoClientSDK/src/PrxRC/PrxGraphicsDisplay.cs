/*
 * Contract for a rendering surface that is fed by a remote screen stream. It accepts JPEG and
 * bitmap rectangles, clip regions, cursor shapes and moves, rectangle copies, mode switches and
 * text cells, plus render control. TextHostScreen shows one call order: SetTextMode at setup, then
 * SetTextScreenData, Render and ScreenComplete for each screen.
 */
using System.Collections.Generic;
using Proxy.Mono.ClientSDK.PrxRC.DOSProtocol;

namespace Proxy.Mono.ClientSDK.PrxRC
{
    public interface PrxGraphicsDisplay
    {
        void SetDisplayJPEG(byte[] p, SSP2007Protocol.RECT r);
        void SetDisplayBitmap(byte[] p, SSP2007Protocol.RECT r, BitmapFormatEnum fmt);
        void SetDesktopClipRegion(SSP2007Protocol.RECT boundingBox, List<SSP2007Protocol.RECT> rects);
        void DefineCursor(int shapeId, SSP2007Protocol.CURSORSHAPE16 shape, bool isColor, int cursorDataSize);
        void SetCurrentCursor(int shapeId);
        void MoveCursor(int posX, int posY, bool isControlMouse);
        void SetCaretPosition(SSP2007Protocol.RECT r);
        void MoveRect(SSP2007Protocol.POINT from, SSP2007Protocol.RECT to);
        void SetGraphicsMode(int width, int height, int bpp);
        BitmapFormatEnum GetBitmapFormat(int bpp);
        void SetTextMode(int rows, int cols);
        void SetTextScreenData(CHARATTR[] screenData);
        void Render();
        void DisableRender();
        void EnableRender();
        void ScreenComplete();
    }
}
