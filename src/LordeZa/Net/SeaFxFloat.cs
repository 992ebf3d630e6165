/*
 * Animates a floating effect. Awake finds a TextMesh and/or a SpriteRenderer, and Begin captures
 * the starting colour; Update does nothing until Begin is called. Each frame the object then
 * rises, optionally grows, and fades alpha linearly to zero over lifetime seconds. At the end it
 * hands the GameObject to onDone, or destroys it when onDone is not set.
 */
using System;
using UnityEngine;

namespace LordeZa.Net
{
    /// <summary>Damage pop / hit flash floater. Call Begin() after creation.</summary>
    public class SeaFxFloat : MonoBehaviour
    {
        public float lifetime = 1f;
        public float rise = 1.5f;
        public float scaleUp = 0f;
        public Action<GameObject> onDone;

        float _age;
        bool _running;
        TextMesh _tm;
        SpriteRenderer _sr;
        Color _base;

        void Awake()
        {
            _tm = GetComponent<TextMesh>();
            _sr = GetComponent<SpriteRenderer>();
        }

        public void Begin()
        {
            _age = 0f;
            // Only the TextMesh colour is kept as the base when both components exist, and both
            // are faded from it.
            _base = _tm != null ? _tm.color : (_sr != null ? _sr.color : Color.white);
            _running = true;
        }

        void Update()
        {
            if (!_running) return;
            _age += Time.deltaTime;
            float k = Mathf.Clamp01(_age / lifetime);
            transform.position += Vector3.up * rise * Time.deltaTime;
            if (scaleUp > 0f) transform.localScale += Vector3.one * scaleUp * Time.deltaTime;
            float a = 1f - k;
            if (_tm != null) { var c = _base; c.a = a; _tm.color = c; }
            if (_sr != null) { var c = _base; c.a = a; _sr.color = c; }
            if (_age >= lifetime)
            {
                _running = false;
                if (onDone != null) onDone(gameObject);
                else Destroy(gameObject);
            }
        }
    }
}
