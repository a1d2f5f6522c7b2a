// Stand-in for Unity: audio clips, sources and the listener keep their state; nothing is heard.
using System;
using System.IO;

namespace UnityEngine
{
    public partial class AudioClip : Object
    {
        float[] m_Data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length { get { return frequency > 0 ? (float)samples / frequency : 0f; } }
        /// <summary>
        /// The stream argument is ignored here, while Unity uses it to create a clip that streams
        /// its data.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, m_Data = new float[lengthSamples * channels] };
        }
        public bool SetData(float[] data, int offsetSamples)
        {
            if (m_Data == null) return false;
            Array.Copy(data, 0, m_Data, offsetSamples * channels, Math.Min(data.Length, m_Data.Length - offsetSamples * channels));
            return true;
        }

        // Reads channels, rate and length from a .wav or .ogg (Vorbis) file; the samples are not decoded.
        internal static AudioClip FromFile(string file)
        {
            var clip = new AudioClip();
            var b = File.ReadAllBytes(file);
            if (b.Length > 12 && b[0] == 'R' && b[1] == 'I' && b[2] == 'F' && b[3] == 'F')
            {
                int pos = 12, bits = 16;
                while (pos + 8 <= b.Length)
                {
                    int size = BitConverter.ToInt32(b, pos + 4);
                    if (b[pos] == 'f' && b[pos + 1] == 'm' && b[pos + 2] == 't')
                    {
                        clip.channels = BitConverter.ToInt16(b, pos + 10);
                        clip.frequency = BitConverter.ToInt32(b, pos + 12);
                        bits = BitConverter.ToInt16(b, pos + 22);
                    }
                    else if (b[pos] == 'd' && b[pos + 1] == 'a' && b[pos + 2] == 't' && b[pos + 3] == 'a' && clip.channels > 0)
                        clip.samples = size / (clip.channels * Math.Max(1, bits / 8));
                    pos += 8 + size + (size & 1);
                }
            }
            else
            {
                for (int i = 0; i + 16 < b.Length; i++)
                    if (b[i] == 1 && b[i + 1] == 'v' && b[i + 2] == 'o' && b[i + 3] == 'r' && b[i + 4] == 'b' && b[i + 5] == 'i' && b[i + 6] == 's')
                    { clip.channels = b[i + 11]; clip.frequency = BitConverter.ToInt32(b, i + 12); break; }
                for (int i = b.Length - 27; i >= 0; i--)
                    if (b[i] == 'O' && b[i + 1] == 'g' && b[i + 2] == 'g' && b[i + 3] == 'S')
                    { clip.samples = (int)BitConverter.ToInt64(b, i + 6); break; }
            }
            return clip;
        }
    }

    public partial class AudioSource : Behaviour
    {
        bool m_Playing;
        float m_StartTime;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        // Playing until the clip's length has passed on the unscaled clock (or forever when looping).
        public bool isPlaying
        {
            get
            {
                if (!m_Playing || clip == null) return false;
                if (loop) return true;
                return Time.unscaledTime - m_StartTime < clip.length / Math.Max(0.01f, Math.Abs(pitch));
            }
        }
        public float time { get { return m_Playing && clip != null && clip.length > 0 ? (Time.unscaledTime - m_StartTime) % clip.length : 0f; } set { m_StartTime = Time.unscaledTime - value; } }
        public void Play() { m_Playing = true; m_StartTime = Time.unscaledTime; }
        public void Stop() { m_Playing = false; }
        /// <summary>
        /// Pause is the same as Stop here and keeps no position, so time reads 0 afterwards; in
        /// Unity, UnPause resumes from the paused position.
        /// </summary>
        public void Pause() { m_Playing = false; }
    }

    public partial class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixer : Object { }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public void Dispose() { }
    }
}
