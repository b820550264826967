/*
 * Base of the cameras: keeps eye, target, view and projection, and turns the window's mouse and
 * key messages into input that FrameMove of a derived camera applies. Keys set the keys[] flags,
 * the wheel adds notches to mouseWheelDelta, a drag with a held button adds the cursor's travel to
 * the mouse delta, which UpdateVelocity hands on as rotation velocity. Shared between the window
 * thread and the render thread through its SharedResource lock.
 */
namespace XnaUtils
{
    using System;
    using System.Windows.Forms;

    using Microsoft.Xna.Framework;

    public abstract class Camera : SharedResource
    {
        protected Vector3 eye;
        protected Vector3 lookAt;
        protected Vector3 defaultEye;
        protected Vector3 defaultLookAt;
        protected float cameraYawAngle;
        protected float cameraPitchAngle;

        protected Matrix viewMatrix = Matrix.Identity;
        protected Matrix projMatrix = Matrix.Identity;
        protected float fieldOfView = MathHelper.PiOver4;
        protected float aspectRatio = 1.0f;
        protected float nearPlane = 1.0f;
        protected float farPlane = 1000.0f;
        protected int windowWidth;
        protected int windowHeight;

        protected bool[] keys = new bool[(int)CameraKeys.MaxKeys];
        protected int currentButtonMask;
        protected int mouseWheelDelta;
        protected Vector2 mouseDelta;
        protected System.Drawing.Point lastMousePosition;

        protected Vector3 velocity;
        protected Vector2 rotationVelocity;
        protected float rotationScaler = 0.01f;
        protected float moveScaler = 5.0f;

        protected bool isInvertPitch;
        protected bool isEnableYAxisMovement = true;
        protected bool isClipToBoundary;
        protected Vector3 minBoundary = new Vector3(-1, -1, -1);
        protected Vector3 maxBoundary = new Vector3(1, 1, 1);

        bool m_oppositeMoveLR;
        bool m_oppositeMoveUD;
        const NativeMethods.WindowMessage CaptureChanged = (NativeMethods.WindowMessage)0x0215;

        protected Camera()
        {
            SetViewParameters(Vector3.Zero, new Vector3(0, 0, -1));
            SetProjectionParameters(fieldOfView, aspectRatio, nearPlane, farPlane);
        }

        public abstract void FrameMove(float elapsedTime);

        public Vector3 EyeLocation
        {
            get { return eye; }
        }

        public Vector3 LookAtPoint
        {
            get { return lookAt; }
        }

        public Matrix ViewMatrix
        {
            get { return viewMatrix; }
        }

        public Matrix ProjectionMatrix
        {
            get { return projMatrix; }
        }

        protected Matrix SetViewMatrix
        {
            set { viewMatrix = value; }
        }

        public bool OppositeMoveLR
        {
            set { m_oppositeMoveLR = value; }
        }

        public bool OppositeMoveUD
        {
            set { m_oppositeMoveUD = value; }
        }

        /// <summary>
        /// Places the eye, looking at the target with +Y up, and remembers both for Reset. Yaw and
        /// pitch are taken from that direction, so FrameMove turns on from where the camera looks.
        /// </summary>
        public void SetViewParameters(Vector3 p_eye, Vector3 p_lookAt)
        {
            defaultEye = eye = p_eye;
            defaultLookAt = lookAt = p_lookAt;
            viewMatrix = Matrix.CreateLookAt(eye, lookAt, Vector3.Up);

            // Ahead is -Z turned by pitch about X, then by yaw about Y.
            Vector3 dir = Vector3.Normalize(lookAt - eye);
            cameraYawAngle = (float)Math.Atan2(-dir.X, -dir.Z);
            cameraPitchAngle = (float)Math.Atan2(dir.Y, Math.Sqrt(dir.X * dir.X + dir.Z * dir.Z));
        }

        public void SetProjectionParameters(float p_fov, float p_aspect, float p_near, float p_far)
        {
            fieldOfView = p_fov;
            aspectRatio = p_aspect;
            nearPlane = p_near;
            farPlane = p_far;
            projMatrix = Matrix.CreatePerspectiveFieldOfView(fieldOfView, aspectRatio, nearPlane, farPlane);
        }

        public float GetFieldOfView()
        {
            return fieldOfView;
        }

        public void SetFieldOfView(float p_fov)
        {
            SetProjectionParameters(p_fov, aspectRatio, nearPlane, farPlane);
        }

        public void SetWindow(int p_width, int p_height)
        {
            windowWidth = p_width;
            windowHeight = p_height;
        }

        public void Reset()
        {
            SetViewParameters(defaultEye, defaultLookAt);
        }

        /// <summary>
        /// Fills a snapshot; the caller holds the lock. The direction is the unit vector from eye
        /// to target.
        /// </summary>
        public void FillCameraData(CameraData p_data)
        {
            p_data.EyeLocation = eye;
            p_data.LookAtPoint = lookAt;
            p_data.ViewMx = viewMatrix;
            p_data.ProjectionMx = projMatrix;
            p_data.FullFieldOfViewY = fieldOfView;
            p_data.AspectRatio = aspectRatio;
            p_data.CameraDirNormalized = Vector3.Normalize(lookAt - eye);
        }

        public void FillCameraDataTS(CameraData p_data)
        {
            using (ReaderLock)
            {
                FillCameraData(p_data);
            }
        }

        public bool IsUsedWindowMessage(NativeMethods.WindowMessage p_msg)
        {
            switch (p_msg)
            {
                case NativeMethods.WindowMessage.KeyDown:
                case NativeMethods.WindowMessage.KeyUp:
                case CaptureChanged:
                    return true;
            }
            return NativeMethods.WindowMessage.MouseMove <= p_msg && p_msg <= NativeMethods.WindowMessage.MouseWheel;
        }

        /// <summary>
        /// Records the input of one window message. The message is only watched, never consumed:
        /// it returns false so the window and the other handlers still get it.
        /// </summary>
        public bool HandleMessages(System.Windows.Forms.Control p_form, IntPtr p_hWnd, NativeMethods.WindowMessage p_msg, IntPtr p_wParam, IntPtr p_lParam)
        {
            System.Drawing.Point pos = new System.Drawing.Point(NativeMethods.LoWord((uint)p_lParam.ToInt64()), NativeMethods.HiWord((uint)p_lParam.ToInt64()));
            switch (p_msg)
            {
                case NativeMethods.WindowMessage.KeyDown:
                case NativeMethods.WindowMessage.KeyUp:
                    CameraKeys key = MapKey((Keys)p_wParam.ToInt32());
                    if (key != CameraKeys.Unknown)
                        keys[(int)key] = p_msg == NativeMethods.WindowMessage.KeyDown;
                    break;

                case NativeMethods.WindowMessage.LeftButtonDown:
                case NativeMethods.WindowMessage.LeftButtonDoubleClick:
                    ButtonDown(p_form, MouseButtonMask.Left, pos);
                    break;
                case NativeMethods.WindowMessage.MiddleButtonDown:
                case NativeMethods.WindowMessage.MiddleButtonDoubleClick:
                    ButtonDown(p_form, MouseButtonMask.Middle, pos);
                    break;
                case NativeMethods.WindowMessage.RightButtonDown:
                case NativeMethods.WindowMessage.RightButtonDoubleClick:
                    ButtonDown(p_form, MouseButtonMask.Right, pos);
                    break;

                case NativeMethods.WindowMessage.LeftButtonUp:
                    ButtonUp(p_form, MouseButtonMask.Left);
                    break;
                case NativeMethods.WindowMessage.MiddleButtonUp:
                    ButtonUp(p_form, MouseButtonMask.Middle);
                    break;
                case NativeMethods.WindowMessage.RightButtonUp:
                    ButtonUp(p_form, MouseButtonMask.Right);
                    break;

                case NativeMethods.WindowMessage.MouseMove:
                    if (currentButtonMask != 0)
                    {
                        // A drag to the right turns the eye right; OppositeMoveLR makes the scene follow the cursor.
                        float dx = pos.X - lastMousePosition.X;
                        float dy = pos.Y - lastMousePosition.Y;
                        mouseDelta.X += m_oppositeMoveLR ? -dx : dx;
                        mouseDelta.Y += m_oppositeMoveUD ? -dy : dy;
                    }
                    lastMousePosition = pos;
                    break;

                case CaptureChanged:
                    // The capture went elsewhere (a drag and drop, a release taken by another
                    // handler): the buttons it held come up without an up message here.
                    if (p_lParam != p_hWnd)
                        currentButtonMask = 0;
                    break;

                case NativeMethods.WindowMessage.MouseWheel:
                    // The high word of wParam holds the turn in units of 120 per notch.
                    mouseWheelDelta += NativeMethods.HiWord((uint)p_wParam.ToInt64()) / 120;
                    break;
            }
            return false;
        }

        void ButtonDown(System.Windows.Forms.Control p_form, MouseButtonMask p_button, System.Drawing.Point p_pos)
        {
            currentButtonMask |= (int)p_button;
            lastMousePosition = p_pos;
            p_form.Capture = true;
        }

        void ButtonUp(System.Windows.Forms.Control p_form, MouseButtonMask p_button)
        {
            currentButtonMask &= ~(int)p_button;
            if (currentButtonMask == 0)
                p_form.Capture = false;
        }

        static CameraKeys MapKey(Keys p_key)
        {
            switch (p_key)
            {
                case Keys.ControlKey: return CameraKeys.ControlDown;
                case Keys.Left: case Keys.A: return CameraKeys.StrafeLeft;
                case Keys.Right: case Keys.D: return CameraKeys.StrafeRight;
                case Keys.Up: case Keys.W: return CameraKeys.MoveForward;
                case Keys.Down: case Keys.S: return CameraKeys.MoveBackward;
                case Keys.Prior: case Keys.E: return CameraKeys.MoveUp;
                case Keys.Next: case Keys.Q: return CameraKeys.MoveDown;
                case Keys.Home: return CameraKeys.Reset;
            }
            return CameraKeys.Unknown;
        }

        /// <summary>
        /// Turns the drag gathered since the last frame into rotation velocity, and the held keys
        /// into velocity along the camera's axes (+Z ahead), moveScaler units a second.
        /// </summary>
        protected void UpdateVelocity(float p_elapsedTime)
        {
            rotationVelocity = mouseDelta * rotationScaler;
            mouseDelta = Vector2.Zero;

            Vector3 accel = Vector3.Zero;
            if (keys[(int)CameraKeys.MoveForward]) accel.Z += 1.0f;
            if (keys[(int)CameraKeys.MoveBackward]) accel.Z -= 1.0f;
            if (keys[(int)CameraKeys.StrafeRight]) accel.X += 1.0f;
            if (keys[(int)CameraKeys.StrafeLeft]) accel.X -= 1.0f;
            if (isEnableYAxisMovement)
            {
                if (keys[(int)CameraKeys.MoveUp]) accel.Y += 1.0f;
                if (keys[(int)CameraKeys.MoveDown]) accel.Y -= 1.0f;
            }
            if (accel != Vector3.Zero)
                accel.Normalize();

            velocity = accel * moveScaler;
        }

        protected void ConstrainToBoundary(ref Vector3 p_v)
        {
            p_v.X = Math.Max(minBoundary.X, Math.Min(maxBoundary.X, p_v.X));
            p_v.Y = Math.Max(minBoundary.Y, Math.Min(maxBoundary.Y, p_v.Y));
            p_v.Z = Math.Max(minBoundary.Z, Math.Min(maxBoundary.Z, p_v.Z));
        }
    }
}
