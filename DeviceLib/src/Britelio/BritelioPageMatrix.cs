/*
 * Info-page bit numbers of the recorder, per camera or per input. Page bits 1024 to 2047 hold one
 * block of 32 bits per camera (0 video loss, 1 masking, 10-13 motion, 14-21 camera inputs,
 * 22 loitering, 24 perimeter), and the USB IO module inputs start at bit 2576.
 */
using System.Linq;
using XOSDK;

namespace DeviceLib.Britelio
{
    public static class BritelioPageMatrix
    {
        private const uint CAMERA_BLOCK_START = 1024;
        private const uint CAMERA_BLOCK_SIZE = 32;
        private const int MAX_CAMERAS = 32;

        public static readonly uint[] VIDEO_LOSS_MATRIX = CameraBits(0);
        public static readonly uint[] VIDEO_SABOTAGE_MATRIX = CameraBits(1);
        public static readonly uint[] VIDEO_MOTION_1_MATRIX = CameraBits(10);
        public static readonly uint[] VIDEO_MOTION_2_MATRIX = CameraBits(11);
        public static readonly uint[] VIDEO_MOTION_3_MATRIX = CameraBits(12);
        public static readonly uint[] VIDEO_MOTION_4_MATRIX = CameraBits(13);
        public static readonly uint[] CAMERA_INPUT_0 = CameraBits(14);
        public static readonly uint[] CAMERA_INPUT_1 = CameraBits(15);
        public static readonly uint[] CAMERA_INPUT_2 = CameraBits(16);
        public static readonly uint[] CAMERA_INPUT_3 = CameraBits(17);
        public static readonly uint[] CAMERA_INPUT_4 = CameraBits(18);
        public static readonly uint[] CAMERA_INPUT_5 = CameraBits(19);
        public static readonly uint[] CAMERA_INPUT_6 = CameraBits(20);
        public static readonly uint[] CAMERA_INPUT_7 = CameraBits(21);
        public static readonly uint[] LOITER_EVENT = CameraBits(22);
        public static readonly uint[] PERIMETER = CameraBits(24);
        public static readonly uint[] USBIO_MODULE_0 = Enumerable.Range((int)XOSDKCS.CallbackInfoType.USBIO_MODULE_0_START, 20).Select(i => (uint)i).ToArray();

        /// <summary>
        /// The bit at anOffset within each camera's block, camera 0 first.
        /// </summary>
        private static uint[] CameraBits(uint anOffset)
        {
            return Enumerable.Range(0, MAX_CAMERAS).Select(i => CAMERA_BLOCK_START + (uint)i * CAMERA_BLOCK_SIZE + anOffset).ToArray();
        }
    }
}
