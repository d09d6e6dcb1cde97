#version 120

uniform vec2 res;
uniform vec3 cam;
uniform vec3 spheres[16];
uniform vec4 sphereMaterials[16];
uniform float time;
uniform vec3 noise[60];
uniform float levels[10];
uniform float pulse;
uniform float distorter;
uniform float fader;

void main() {
    vec2 uv = (2.0 * gl_FragCoord.xy - res) / res.y;
    vec3 forward = normalize(-cam);
    vec3 right = normalize(cross(forward, vec3(0.0, 1.0, 0.0)));
    vec3 up = cross(right, forward);
    vec3 dir = normalize(forward * 1.5 + right * uv.x + up * uv.y);

    vec3 bend = vec3(0.0);
    for (int i = 0; i < 60; i++)
        bend += noise[i] * sin(dot(dir, noise[i]) * 8.0 + time);
    dir = normalize(dir + bend * distorter * 0.05);

    vec3 col = vec3(0.05);
    float nearest = 1e9;
    for (int i = 0; i < 16; i++) {
        float r = sphereMaterials[i].w * (1.0 + pulse * levels[int(mod(float(i), 10.0))]);
        vec3 oc = cam - spheres[i];
        float b = dot(oc, dir);
        float h = b * b - dot(oc, oc) + r * r;
        float t = -b - sqrt(max(h, 0.0));
        if (r > 0.0 && h > 0.0 && t > 0.0 && t < nearest) {
            nearest = t;
            vec3 n = normalize(cam + dir * t - spheres[i]);
            col = sphereMaterials[i].xyz * (0.2 + 0.8 * max(dot(n, normalize(vec3(1.0, 2.0, 1.0))), 0.0));
        }
    }
    gl_FragColor = vec4(col * fader, 1.0);
}
