// The palette shader (res://palette.gdshader): draws an R8 index picture, whose red channel holds a
// palette index 0-255, in the colours of a palette texture.
shader_type canvas_item;

// The colours: index i is the texel (i % width, i / width), so a one-row palette is read left to right.
uniform sampler2D palette : filter_nearest;
// A fade step: each channel, as one of the console's eight levels (0-7), moves by this many levels.
uniform float color_step = 0.0;
// When set, index 0 is see-through.
uniform bool transparent_zero = false;
// When set, the edges between picture pixels are blended over one screen pixel, for a picture drawn
// scaled by pixel_scale.
uniform bool sharp = false;
uniform float pixel_scale = 1.0;

varying vec4 modulate;

void vertex() {
	modulate = COLOR;
}

vec4 lookup(sampler2D picture, ivec2 texel) {
	texel = clamp(texel, ivec2(0), textureSize(picture, 0) - ivec2(1));
	int index = int(texelFetch(picture, texel, 0).r * 255.0 + 0.5);
	int width = textureSize(palette, 0).x;
	vec4 color = texelFetch(palette, ivec2(index % width, index / width), 0);
	color.rgb = clamp(round(color.rgb * 7.0) + color_step, 0.0, 7.0) / 7.0;
	if (transparent_zero && index == 0) {
		color.a = 0.0;
	}
	return color;
}

void fragment() {
	vec2 texel = UV * vec2(textureSize(TEXTURE, 0));
	if (sharp) {
		ivec2 base = ivec2(floor(texel - 0.5));
		vec2 f = clamp((fract(texel - 0.5) - 0.5) * pixel_scale + 0.5, 0.0, 1.0);
		vec4 top = mix(lookup(TEXTURE, base), lookup(TEXTURE, base + ivec2(1, 0)), f.x);
		vec4 bottom = mix(lookup(TEXTURE, base + ivec2(0, 1)), lookup(TEXTURE, base + ivec2(1, 1)), f.x);
		COLOR = mix(top, bottom, f.y) * modulate;
	} else {
		COLOR = lookup(TEXTURE, ivec2(floor(texel))) * modulate;
	}
}
