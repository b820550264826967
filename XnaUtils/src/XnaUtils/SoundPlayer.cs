/*
 * Wraps a System.Media.SoundPlayer for one sound file at a time. Open replaces the player for a
 * new path, Play, PlayLooping and Stop act on that player, and Close stops it only if one exists.
 * Failures in Open and Play are shown to the user in a message box instead of being thrown.
 */
using System.Windows.Forms;

namespace XnaUtils
{
    public class SoundPlayer
    {
        System.Media.SoundPlayer m_soundPlayer;
        string m_fileName;

        public SoundPlayer()
        {
        }

        public string FileName
        {
            get
            {
                return m_fileName;
            }
        }

        public void Close()
        {
            if (m_soundPlayer != null)
                m_soundPlayer.Stop();
        }

        public void Open(string p_fileName)
        {
            // Set before the player is built so that FileName and the error message name the
            // requested file even when opening fails.
            m_fileName = p_fileName;

            if (m_soundPlayer != null)
                m_soundPlayer.Dispose();

            try
            {
                m_soundPlayer = new System.Media.SoundPlayer(m_fileName);
            }
            catch
            {
                System.Windows.Forms.MessageBox.Show("Cannot open " + m_fileName);
                return;
            }
        }

        public void Play(bool loop)
        {
            try
            {
                // Without a prior Open the player is null, so this throws and the user sees the
                // Cannot play message.
                m_soundPlayer.Play();
            }
            catch
            {
                System.Windows.Forms.MessageBox.Show("Cannot play " + m_fileName);
                return;
            }
        }

        public void PlayLooping(bool loop)
        {
            m_soundPlayer.PlayLooping();
        }

        public void Stop()
        {
            m_soundPlayer.Stop();
        }
    }
}
