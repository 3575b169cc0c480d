// Stand-in for the game (a host program that is not rebuilt here): prints the arguments it was
// started with, the access token left out, writes the same to launched.txt in its --gameDir
// folder, and exits.
import java.nio.charset.StandardCharsets;
import java.nio.file.Files;
import java.nio.file.Paths;
import java.util.ArrayList;
import java.util.Arrays;
import java.util.List;

public class Main {
    public static void main(String[] args) throws Exception {
        List<String> shown = new ArrayList<>(Arrays.asList(args));
        int token = shown.indexOf("--accessToken");
        if (token >= 0 && token + 1 < shown.size()) shown.set(token + 1, "(token not shown)");
        String text = "Started with: " + String.join(" ", shown) + System.lineSeparator();
        System.out.print(text);
        int gameDir = shown.indexOf("--gameDir");
        if (gameDir >= 0 && gameDir + 1 < shown.size()) Files.write(Paths.get(shown.get(gameDir + 1), "launched.txt"), text.getBytes(StandardCharsets.UTF_8));
    }
}
