/*
 * Declares the contract for a scene manager that holds effect meshes, 3D text labels, lines and
 * XNA models and renders them from supplied camera data. Labels and lines are addressed by the
 * string guid given when they are added. The remove, set and change methods return a bool result.
 * The four device handlers use the (object, EventArgs) event signature, so they can be attached to
 * graphics device events.
 */
using System;
using Microsoft.Xna.Framework;
using System.Drawing;
using XNAExtras;
using XnaUtils;

namespace XnaSM
{
    public interface ISceneManager
    {
        void Init();
        void Exit();
        int FaceCount { get; }
        int MeshCount { get; }
        void Render(CameraData p_cameraData);

        void AddMesh(EffectMesh p_effectMesh);
        void RemoveMesh(EffectMesh p_effectMesh);
        bool ChangeEffectParam(EffectMesh p_effectMesh, WWEffectParam p_effectParam);

        /// <summary>
        /// Takes one matrix for the whole scene, unlike SetWorldMatrix, which targets a single
        /// mesh.
        /// </summary>
        void MultiplyWorldMatrices(Matrix p_matrix);
        bool SetWorldMatrix(EffectMesh p_effectMesh, Matrix p_matrix);

        WWEffect GetWWEffect(Type p_type);

        BoundingSphere CalculateUnionBoundingSphere();

        // Text
        void AddLabel(string p_guid, string p_text, Vector3 p_position, BitmapFont p_font, System.Drawing.Color p_color, Label3DAlignment p_alignment);
        bool RemoveLabel(string p_guid);
        bool SetLabelPosition(string p_guid, Vector3 p_position);
        bool SetLabelPositionAndFont(string p_guid, Vector3 p_position, BitmapFont p_font);
        bool SetLabelHighLight(string p_guid, bool p_highLight);
        bool SetLabelAlignment(string p_guid, Label3DAlignment p_alignment);

        int LabelCount { get; }

        // Lines
        void AddLine(string p_guid, Vector3 p_startPos, Vector3 p_endPos, float p_radius, System.Drawing.Color p_color);
        bool RemoveLine(string p_guid);
        void ClearLines();
        
        // xnaModel
        void AddXnaModel(XnaModel p_xnaModel);


        // Device's states
        void OnCreateDevice(object sender, EventArgs e);
        void OnLostDevice(object sender, EventArgs e);
        void OnResetDevice(object sender, EventArgs e);
        void OnDestroyDevice(object sender, EventArgs e);
    }
}
