#!/bin/sh
# Makes the small sample DVD of the tests and the README in folder $1 (VIDEO_TS inside it):
# title 1 of 12 s with three chapters, two audio tracks and one subpicture track; title 2 of 11 s.
set -e
mkdir -p "$1"
cd "$1"
for t in "a testsrc 12" "b testsrc2 11"; do
    set -- $t
    ffmpeg -v error -f lavfi -i $2=size=352x288:rate=25 -f lavfi -i sine=frequency=440:sample_rate=48000 \
        -f lavfi -i sine=frequency=880:sample_rate=48000 -t $3 -map 0 -map 1 -map 2 \
        -target pal-dvd -s 352x288 -b:v 300k -y $1.mpg
done
printf '1\n00:00:01,000 --> 00:00:05,000\nSample subtitle\n' > s.srt
cat > sub.xml <<XML
<subpictures format="PAL"><stream><textsub filename="s.srt" font="DejaVu Sans" fontsize="20.0"
 movie-width="352" movie-height="288" horizontal-alignment="center" vertical-alignment="bottom"/></stream></subpictures>
XML
spumux -s0 sub.xml < a.mpg > a_sub.mpg 2>/dev/null
cat > dvd.xml <<XML
<dvdauthor dest="."><vmgm/><titleset><titles>
 <audio lang="en"/><audio lang="fr"/><subpicture lang="en"/>
 <pgc><vob file="a_sub.mpg" chapters="0,0:04,0:08"/></pgc>
 <pgc><vob file="b.mpg"/></pgc>
</titles></titleset></dvdauthor>
XML
VIDEO_FORMAT=PAL dvdauthor -x dvd.xml 2>/dev/null
rm -f a.mpg b.mpg a_sub.mpg s.srt sub.xml dvd.xml
