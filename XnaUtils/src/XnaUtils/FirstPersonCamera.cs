/*
 * Turns per-frame input into a first-person view. FrameMove folds the mouse wheel into the
 * inherited velocity and scales it by elapsed time into a move along the current facing. It
 * applies mouse rotation to yaw and pitch, then rebuilds the eye, target, view matrix and its
 * inverse from those angles.
 */
namespace XnaUtils {
    using System;

    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Input;
    
    public class FirstPersonCamera : Camera {
      /// <summary>
      /// Inverse of the view matrix, refreshed at the end of every FrameMove, so it maps camera
      /// space back to world space.
      /// </summary>
      protected Matrix cameraWorld;
      /// <summary>
      /// Rotation only happens while some bit set here is also set in currentButtonMask.
      /// </summary>
      protected int activeButtonMask = 7;
	    
      public FirstPersonCamera() {}


      public override void FrameMove( float elapsedTime )
      {
          // In a FirstPersonCamera, rotation is scaled down quite a bit
          rotationScaler = 0.01f;

          if (keys[(int) CameraKeys.Reset]) Reset();

          // Calculate velocity based on time, not frame rate
          UpdateVelocity(elapsedTime); 

          // Simple euler method to calculate position delta
          if (mouseWheelDelta != 0) {
              Vector3 input = Vector3.Zero;
              // Each wheel unit adds 20 to forward velocity, so a delta of 3 adds 60; the delta is
              // then cleared so one scroll is applied only once.
              input.Z = 20 * mouseWheelDelta;
              this.velocity += input;
              mouseWheelDelta = 0;
          }

          Vector3 vPosDelta = velocity * elapsedTime * 0.1f;
          // Flipped because ahead is -Z: with velocity.Z 60 and elapsedTime 0.5, the delta is 3,
          // becomes -3, and so moves the eye forward.
          vPosDelta.Z = vPosDelta.Z * -1f;

          // If rotating the camera 
          if ((activeButtonMask & currentButtonMask) != 0)
          {
              // Scale the rotation values (that come from the mouse) for smoother rotation.
              // This can be adjusted to your liking and may vary between applications.
              // The mouse movement has been turned into rotational velocity.
              float fYawDelta   = rotationVelocity.X;
              float fPitchDelta = rotationVelocity.Y;

              if (isInvertPitch) fPitchDelta = -fPitchDelta;

              // Rotate the camera by updating the pitch and yaw
              cameraPitchAngle -= fPitchDelta;
              cameraYawAngle   -= fYawDelta;

              // Limit the Pitch to prevent a terrifying somersaulting camera
              cameraPitchAngle = Math.Max(-MathHelper.PiOver2, cameraPitchAngle);
              // Clamped after the subtraction so pitch stays within ±π/2 however large the mouse
              // delta was.
              cameraPitchAngle = Math.Min( MathHelper.PiOver2, cameraPitchAngle);
          }

          // Make a rotation matrix from the camera's yaw, pitch, and roll
          Matrix matRotation = MatrixUtil.RotationYawPitchRoll(cameraYawAngle, cameraPitchAngle, 0);

          // Transform vectors based on camera's rotation matrix
          Vector3 vUp      = new Vector3(0, 1, 0);
          Vector3 vWorldAhead = new Vector3(0, 0, -1);
          Vector3 vUpWorld    = Vector3.Transform(vUp, matRotation);
          // Unit forward vector after rotation; the target is placed exactly one unit ahead of the
          // eye along it.
          Vector3 vWorldAheadOrthogonal = Vector3.Transform(vWorldAhead, matRotation);

          // Transform the position delta by the camera's rotation 
          Vector3 vMove = Vector3.Transform(vPosDelta, matRotation);

          // Determine whether we should modify the position vector on the XZ plane only, or if we are allowing movement
          // on the Y axis.
          if (!isEnableYAxisMovement) 
              vMove.Y = 0.0f;

          // Move the eye position 
          eye += vMove;

          // Done before the target is set, so the target follows the constrained eye.
          if (isClipToBoundary) ConstrainToBoundary(ref eye);

          // Update the lookAt position based on the eye position 
          lookAt = eye + vWorldAheadOrthogonal;

          // Update the view matrix
          this.SetViewMatrix = Matrix.CreateLookAt(eye, lookAt, vUpWorld);

          // Must follow the view-matrix update, since it reads the matrix just set.
          cameraWorld = Matrix.Invert(ViewMatrix);
      }
    }
}
